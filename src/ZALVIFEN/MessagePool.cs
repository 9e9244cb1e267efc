/*
 * Keeps at most maxEntries message entries under one parent and hands them out for new messages.
 * Entries are instantiated only on demand, hidden ones are reused first, and at capacity the entry
 * shown earliest is taken over. Destroyed entries are pruned on each spawn.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
    // Reuses message entries under a parent: a new message takes a hidden entry, or the oldest shown one when all are in use.
    public class MessagePool
    {
        private readonly MessageConfiguration _config;
        private readonly Transform _parent;
        private readonly List<UIMessageEntry> _entries = new List<UIMessageEntry>();

        public MessagePool(MessageConfiguration config, Transform parent)
        {
            _config = config;
            _parent = parent;
        }

        public IEnumerable<UIMessageEntry> ActiveEntries
        {
            get
            {
                foreach (UIMessageEntry entry in _entries)
                {
                    if (entry != null && entry.IsShown)
                    {
                        yield return entry;
                    }
                }
            }
        }

        public UIMessageEntry Spawn(string title, string progress, string points, int identifier = -1)
        {
            // Entries destroyed elsewhere are removed before counting, so they free up capacity.
            _entries.RemoveAll(e => e == null);

            UIMessageEntry entry = _entries.Find(e => !e.IsShown);
            if (entry == null)
            {
                // A new entry is created only while the count is under maxEntries (at least 1) and
                // a prefab is set. For example, with maxEntries 4 and four entries shown, the
                // fifth message reuses the oldest.
                if (_config != null && _config.entryPrefab != null && _entries.Count < Mathf.Max(1, _config.maxEntries))
                {
                    entry = Object.Instantiate(_config.entryPrefab, _parent);
                    _entries.Add(entry);
                }
                else
                {
                    // Without a config or prefab and with no entries, this yields null.
                    entry = OldestShown();
                }
            }

            // A null result means no message was shown.
            if (entry == null)
            {
                return null;
            }

            // The newest message goes last in the list under the parent.
            entry.transform.SetAsLastSibling();
            // Without a config, entries stay up for 4 seconds.
            entry.SetDisplayDuration(_config != null ? _config.displayDuration : 4f);
            entry.Initialise(title, progress, points, identifier);
            return entry;
        }

        /// <summary>
        /// No entry was hidden when this is reached, so the smallest ShownSince is the entry
        /// displayed longest.
        /// </summary>
        private UIMessageEntry OldestShown()
        {
            UIMessageEntry oldest = null;
            foreach (UIMessageEntry entry in _entries)
            {
                if (entry != null && (oldest == null || entry.ShownSince < oldest.ShownSince))
                {
                    oldest = entry;
                }
            }
            return oldest;
        }
    }
}
