// Stand-in for TextMeshPro as the game's Il2Cpp interop exposes it (Il2CppTMPro; not served by any
// registry): a text graphic that keeps its text, font and layout settings. Nothing is drawn.
using UnityEngine;
using UnityEngine.UI;

namespace Il2CppTMPro;

public sealed class TMP_FontAsset : UnityEngine.Object { }

public enum TextAlignmentOptions { Center = 514 }

public enum TextOverflowModes { Overflow, Ellipsis }

public sealed class TextMeshProUGUI : MaskableGraphic
{
    public string text { get; set; } = "";
    public TMP_FontAsset font { get; set; }
    public Material fontSharedMaterial { get; set; }
    public float fontSize { get; set; } = 36;
    public float fontSizeMin { get; set; }
    public float fontSizeMax { get; set; }
    public bool enableAutoSizing { get; set; }
    public bool enableWordWrapping { get; set; } = true;
    public bool richText { get; set; } = true;
    public TextAlignmentOptions alignment { get; set; }
    public TextOverflowModes overflowMode { get; set; }
}
