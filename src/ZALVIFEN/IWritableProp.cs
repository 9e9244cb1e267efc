/*
 * A prop with written pages, a contents root and a close callback.
 */
using UnityEngine;

namespace ZALVIFEN
{
    public interface IWritableProp
    {
        public RectTransform ContentsRoot();
        public string[] GetWrittenPages();
        public void OnClose();
    }
}
