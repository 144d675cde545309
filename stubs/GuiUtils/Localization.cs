// Stand-in for the game's GUI utils assembly (assembly_guiutils): the localization that rewrites the
// text of visible UI labels. Its own assembly, because the plug-in checks its build apart from the game's.
using System.Collections.Generic;
using UnityEngine;

public partial class Localization
{
    public static Localization instance { get; } = new();
}
