/*
 * Runtime state for one book page, built from its asset. The lock state starts from the asset's
 * StartLocked flag. A page can be marked viewed only after it is unlocked, because ViewPage
 * ignores locked pages.
 */
using System;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    [Serializable]
    public class BookPageRuntime
    {
        public readonly BookPageData PageData;
        public int Id;
        public bool Locked;

        public bool Viewed;

        public BookPageRuntime(BookPageData data)
        {
            PageData = data;
            Locked = data.StartLocked;
            Viewed = false;
        }

        [Server]
        public void UnlockPage()
        {
            if (!Locked)
            {
                return;
            }

            Locked = false;
        }

        public void ViewPage()
        {
            if (Locked)
            {
                return;
            }

            Viewed = true;
        }
    }
}
