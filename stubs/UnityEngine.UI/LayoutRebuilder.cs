// Stand-in for Unity's LayoutRebuilder (UnityEngine.UI, Unity UI package). There is no layout pass here.
namespace UnityEngine.UI
{
    public class LayoutRebuilder
    {
        /// <summary>
        /// Empty here; Unity's rebuilds the layout at once.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
        }
    }
}
