// Stand-in for Unity's RawImage (UnityEngine.UI, Unity UI package).
using UnityEngine;

namespace UnityEngine.UI
{
    public class RawImage : MaskableGraphic
    {
        [SerializeField]
        private Texture m_Texture;

        public Texture texture
        {
            get { return m_Texture; }
            set { m_Texture = value; }
        }
    }
}
