// Stand-in for TextMeshPro (TMPro): a text component with a MeshRenderer beside it; nothing is drawn.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { Center = 514 }

    public class TextMeshPro : MonoBehaviour
    {
        public string text;
        public Color color = Color.white;
        public TextAlignmentOptions alignment;
        public float fontSize = 36f;
        public bool enableAutoSizing;
        public float fontSizeMin;
        public float fontSizeMax;
        public RectTransform rectTransform => transform as RectTransform;

        internal override void OnAdded()
        {
            if (GetComponent<MeshRenderer>() == null)
            {
                gameObject.AddComponent<MeshRenderer>();
            }
        }
    }
}
