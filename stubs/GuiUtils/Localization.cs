// Stand-in for the game's GUI utils assembly (assembly_guiutils): the localization that rewrites the
// text of visible UI labels. Its own assembly, because the plug-in checks its build apart from the game's.
using System.Collections.Generic;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Localization
{
    public static Localization instance { get; } = new();

    private readonly Dictionary<string, string> m_translations = new();
    /// <summary>The text each label had when first localized, holding its $words.</summary>
    private readonly Dictionary<Object, string> m_keys = new();

    public void AddWord(string key, string text) => m_translations[key] = text;

    /// <summary>Replaces each $word that has a translation.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", word => m_translations.TryGetValue(word.Groups[1].Value, out string translated) ? translated : word.Value);

    /// <summary>
    /// Localizes again, in the current language, the labels under a root that is shown. A TMP label
    /// rebuilds its mesh, so a hidden one is left until it is shown.
    /// </summary>
    public void ReLocalizeVisible(Transform root)
    {
        if (!root.gameObject.activeInHierarchy) return;
        foreach (Text text in root.gameObject.GetComponentsInChildren<Text>(true))
            text.text = Localize(Key(text, text.text));
        foreach (TMP_Text text in root.gameObject.GetComponentsInChildren<TMP_Text>(true))
            if (text.gameObject.activeInHierarchy) text.text = Localize(Key(text, text.text));
    }

    private string Key(Object label, string text) => m_keys.TryGetValue(label, out string key) ? key : m_keys[label] = text;
}
