// Stand-in for the engine's text package (Unity.TextMeshPro): the text component the plug-in reads
// and writes. Its own assembly, because the plug-in checks this assembly's build apart from the game's.
using UnityEngine.UI;

namespace TMPro
{
    public partial class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public void SetText(string sourceText) => text = sourceText;
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
