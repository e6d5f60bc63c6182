// Stand-in for TextMesh Pro's UI text component, which no package registry serves. It holds its
// values only; nothing is drawn.
using UnityEngine.UI;

namespace TMPro
{
    public class TextMeshProUGUI : MaskableGraphic
    {
        public string text { get; set; }
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
    }
}
