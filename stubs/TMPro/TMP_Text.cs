// Stand-in for TextMeshPro's TMP_Text (TMPro).
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField]
        protected string m_text = string.Empty;

        [SerializeField]
        protected Material m_sharedMaterial;

        protected Material m_fontMaterial;

        public virtual string text
        {
            get { return m_text; }
            // This only stores the string, unlike TextMeshPro, which also marks the text for a
            // mesh rebuild.
            set { m_text = value ?? string.Empty; }
        }

        public Material fontMaterial
        {
            get
            {
                if (m_fontMaterial == null && m_sharedMaterial != null)
                {
                    m_fontMaterial = new Material(m_sharedMaterial);
                }

                return m_fontMaterial;
            }
            set { m_fontMaterial = value; }
        }

        // There is no text layout here, so text never overflows its box.
        public bool isTextTruncated => false;

        public float alpha
        {
            get { return color.a; }
            set
            {
                Color c = color;
                c.a = value;
                color = c;
            }
        }

        public void SetText(string sourceText)
        {
            text = sourceText;
        }
    }
}
