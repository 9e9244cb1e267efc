/*
 * Keeps save data for a fixed number of slots in memory and stores each slot as a JSON file, with
 * a backup file and a temporary file, under the saves folder of the persistent data path.
 * Initialise(slotCount) must run first: it reads each slot's main file and falls back to its
 * backup. LoadSlot then picks the current slot and creates fresh data if none exists. The Set,
 * TryGet, HasKey and DeleteKey methods forward to the current slot's GameData. WriteSlot or
 * WriteCurrent writes it back to disk. GameData holds typed key/value lists that JsonUtility can
 * serialize, plus dictionary indexes that are rebuilt after each load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace ZALVIFEN
{
    public class SaveManager : MonoBehaviour
    {
        /// <summary>
        /// Values live in three serializable lists, one per type, because JsonUtility cannot
        /// serialize dictionaries. Each list has a matching dictionary that maps a key to its index
        /// in that list.
        /// </summary>
        [Serializable]
        public class GameData
        {
            /// <summary>
            /// Builds a new slot and records the running application version under the
            /// original-version key, so the slot keeps the version it was first created with.
            /// </summary>
            public static GameData Create()
            {
                GameData data = new GameData();
                data.Initialise();
                
                data.SetString(SAVE_KEY_ORIGINAL_VERSION, Application.version);
                return data;
            }
            
            /// <summary>
            /// Must be called after JsonUtility fills the lists, because the dictionaries are not
            /// serialized and start empty. TryAdd keeps the first index when a key repeats, so for
            /// lists ["a","a"] the lookup maps "a" to 0.
            /// </summary>
            public void Initialise()
            {
                // Build lookup
                for (int i = 0; i < _floatData.Count; i++)
                {
                    // Each lookup stores the position of its entry in the list, which is why
                    // DeleteKey must renumber the entries after a removal.
                    _floatLookup.TryAdd(_floatData[i].Key, i);
                }
                
                for (int i = 0; i < _intData.Count; i++)
                {
                    _intLookup.TryAdd(_intData[i].Key, i);
                }
                
                for (int i = 0; i < _stringData.Count; i++)
                {
                    _stringLookup.TryAdd(_stringData[i].Key, i);
                }
            }
            
            /// <summary>
            /// Overwrites the entry in place if the key is already present. Otherwise it appends
            /// the entry and records its new index, Count - 1. The same key can exist separately in
            /// the float, int and string stores.
            /// </summary>
            public void SetFloat(string key, float value)
            {
                if (_floatLookup.TryGetValue(key, out int index))
                {
                    _floatData[index].Data = value;
                    return;
                }
                
                _floatData.Add(new FloatData
                {
                    Key = key,
                    Data = value
                });
                
                _floatLookup.Add(key, _floatData.Count - 1);
            }
            
            public void SetInt(string key, int value)
            {
                if (_intLookup.TryGetValue(key, out int index))
                {
                    _intData[index].Data = value;
                    return;
                }
                
                _intData.Add(new IntData
                {
                    Key = key,
                    Data = value
                });
                
                _intLookup.Add(key, _intData.Count - 1);
            }
            
            public void SetString(string key, string value)
            {
                if (_stringLookup.TryGetValue(key, out int index))
                {
                    _stringData[index].Data = value;
                    return;
                }
                
                _stringData.Add(new StringData
                {
                    Key = key,
                    Data = value
                });
                
                _stringLookup.Add(key, _stringData.Count - 1);
            }
            
            /// <summary>
            /// Objects are stored as JsonUtility JSON inside the string store, so TryGetString on
            /// the same key returns the raw JSON.
            /// </summary>
            public void SetObject(string key, object value)
            {
                string json = JsonUtility.ToJson(value);
                SetString(key, json);
            }
            
            /// <summary>
            /// On a miss, value is set to the type's zero value and false is returned. The string
            /// version returns string.Empty rather than null.
            /// </summary>
            public bool TryGetFloat(string key, out float value)
            {
                if (_floatLookup.TryGetValue(key, out int index))
                {
                    value = _floatData[index].Data;
                    return true;
                }
                
                value = 0.0f;
                return false;
            }
            
            public bool TryGetInt(string key, out int value)
            {
                if (_intLookup.TryGetValue(key, out int index))
                {
                    value = _intData[index].Data;
                    return true;
                }
                
                value = 0;
                return false;
            }
            
            public bool TryGetString(string key, out string value)
            {
                if (_stringLookup.TryGetValue(key, out int index))
                {
                    value = _stringData[index].Data;
                    return true;
                }
                
                value = string.Empty;
                return false;
            }
            
            /// <summary>
            /// Returns true whenever a string exists under the key, whatever JsonUtility.FromJson
            /// produces from it.
            /// </summary>
            public bool TryGetObject<T>(string key, out T value) where T : class
            {
                if (TryGetString(key, out string json))
                {
                    value = JsonUtility.FromJson<T>(json);
                    return true;
                }
                
                value = null;
                return false;
            }

            /// <summary>
            /// True if the key is present in any of the three stores.
            /// </summary>
            public bool HasKey(string key)
            {
                return _stringLookup.ContainsKey(key) || _floatLookup.ContainsKey(key) || _intLookup.ContainsKey(key);
            }

            /// <summary>
            /// Checks the stores in the order string, float, int and removes only the first match.
            /// A key that exists in two stores needs two calls.
            /// </summary>
            public bool DeleteKey(string key)
            {
                if (_stringLookup.TryGetValue(key, out int index))
                {
                    _stringData.RemoveAt(index);
                    _stringLookup.Remove(key);
                    // RemoveAt shifts later items down by one, so every lookup from the removed
                    // index onward is rewritten. For example, with keys a, b, c at 0, 1, 2,
                    // deleting a leaves b at 0 and c at 1.
                    for (int i = index; i < _stringData.Count; i++)
                    {
                        string k = _stringData[i].Key;
                        _stringLookup[k] = i;
                    }
                    return true;
                }

                if (_floatLookup.TryGetValue(key, out index))
                {
                    _floatData.RemoveAt(index);
                    _floatLookup.Remove(key);
                    for (int i = index; i < _floatData.Count; i++)
                    {
                        string k = _floatData[i].Key;
                        _floatLookup[k] = i;
                    }
                    return true;
                }

                if (_intLookup.TryGetValue(key, out index))
                {
                    _intData.RemoveAt(index);
                    _intLookup.Remove(key);
                    for (int i = index; i < _intData.Count; i++)
                    {
                        string k = _intData[i].Key;
                        _intLookup[k] = i;
                    }
                    return true;
                }

                return false;
            }

            /// <summary>
            /// These lists are the only state written to disk.
            /// </summary>
            [SerializeField] private List<FloatData> _floatData = new List<FloatData>();
            [SerializeField] private List<IntData> _intData = new List<IntData>();
            [SerializeField] private List<StringData> _stringData = new List<StringData>();

            /// <summary>
            /// These lookups exist only at runtime and are rebuilt by Initialise.
            /// </summary>
            [NonSerialized] private Dictionary<string, int> _floatLookup = new Dictionary<string, int>();
            [NonSerialized] private Dictionary<string, int> _intLookup = new Dictionary<string, int>();
            [NonSerialized] private Dictionary<string, int> _stringLookup = new Dictionary<string, int>();
        }

        [Serializable]
        private class FloatData
        {
            public string Key;
            public float Data;
        }

        [Serializable]
        private class IntData
        {
            public string Key;
            public int Data;
        }

        [Serializable]
        private class StringData
        {
            public string Key;
            public string Data;
        }

        /// <summary>
        /// These are keys in the string store that SaveManager writes itself: the creation version,
        /// the version of the last load, and the Unix time of the last write in seconds.
        /// </summary>
        private const string SAVE_KEY_ORIGINAL_VERSION = "VERSION_ORIGINAL";
        private const string SAVE_KEY_LAST_VERSION = "VERSION_LAST";
        private const string SAVE_KEY_LAST_WRITE = "LAST_WRITE";

        private int _slotCount;
        /// <summary>
        /// There is one entry per slot. An entry is null when the slot has no file that could be
        /// loaded and LoadSlot has not created data for it.
        /// </summary>
        private GameData[] _gameData;

        /// <summary>
        /// The default is 0. It is changed only by LoadSlot.
        /// </summary>
        private int _currentSlot;
        public int CurrentSlot => _currentSlot;
        public int SlotCount => _slotCount;

        /// <summary>
        /// Replaces any previously loaded slots. A slot with neither file stays null. If the main
        /// file fails to load, the backup is tried. If both fail, or the backup is missing, the
        /// slot stays null.
        /// </summary>
        public void Initialise(int slotCount)
        {
            _slotCount = slotCount;
            _gameData = new GameData[_slotCount];

            for (int i = 0; i < _slotCount; i++)
            {
                string path = GetSlotPath(i);
                string backupPath = GetBackupPath(i);

                if (File.Exists(path) || File.Exists(backupPath))
                {
                    // When only the backup exists, this call returns false without an exception,
                    // and the code falls through to the backup.
                    if (TryLoadGameData(path, out GameData data))
                    {
                        _gameData[i] = data;
                        // Rebuilds the runtime lookups, which deserialization leaves empty.
                        _gameData[i].Initialise();
                        Debug.Log("[SaveManager] Loaded save data '" + path + "'");
                        continue;
                    }
                    
                    Debug.LogWarning($"[SaveManager] Failed to load save data for slot {i}, attempting backup");
                    if (File.Exists(backupPath))
                    {
                        if (TryLoadGameData(backupPath, out data))
                        {
                            _gameData[i] = data;
                            _gameData[i].Initialise();
                            Debug.Log("[SaveManager] Loaded save data '" + backupPath + "'");
                            continue;
                        }
                    
                        Debug.LogError($"[SaveManager] Failed to load save data or backup for slot {i}");
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for an index out of range, before Initialise has run, or for a slot that
        /// holds no data.
        /// </summary>
        public bool TryGetSlot(int slot, out GameData data)
        {
            if (_gameData == null || slot < 0 || slot > _gameData.Length - 1)
            {
                data = null;
                return false;
            }

            data = _gameData[slot];
            return data != null;
        }

        /// <summary>
        /// Creates data for an empty slot and stamps the last-version key on every load. It makes
        /// the slot current and writes nothing to disk.
        /// </summary>
        public void LoadSlot(int slot)
        {
            Debug.Log($"[SaveManager] Loading save data for slot {slot}");
            
            if (_gameData == null || slot < 0 || slot > _gameData.Length - 1)
            {
                Debug.LogError($"[SaveManager] Invalid slot index: {slot}, not initialised or slot out of range");
                return;
            }

            _gameData[slot] ??= GameData.Create();
            _gameData[slot].SetString(SAVE_KEY_LAST_VERSION, Application.version);

            _currentSlot = slot;
        }

        /// <summary>
        /// Removes the slot's main and backup files and then clears its data in memory. The
        /// temporary file is left alone. If the current slot is deleted, later Set and TryGet calls
        /// fail until LoadSlot runs again.
        /// </summary>
        public void DeleteSlot(int slot)
        {
            Debug.Log($"[SaveManager] Deleting save data for slot {slot}");
            string path = GetSlotPath(slot);
            string backupPath = GetBackupPath(slot);

            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                if (File.Exists(backupPath))
                {
                    File.Delete(backupPath);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[SaveManager] Exception deleting save files for slot {slot}");
                Debug.LogException(e);
            }

            if (_gameData == null || slot < 0 || slot > _gameData.Length - 1)
            {
                Debug.LogError($"[SaveManager] Invalid slot index: {slot}, not initialised or slot out of range");
                return;
            }

            _gameData[slot] = null;
        }

        /// <summary>
        /// Reports whether any slot holds data in memory, whether it was loaded from disk or
        /// created by LoadSlot.
        /// </summary>
        public bool AnyDataExists()
        {
            return _gameData.Any(t => t != null);
        }

        /// <summary>
        /// Write order: serialize to the temporary file; copy the existing main file to the backup;
        /// replace the main file with the temporary file. At each step a complete copy stays on
        /// disk. An invalid slot index returns without a log.
        /// </summary>
        public void WriteSlot(int slot)
        {
            if (_gameData == null || slot < 0 || slot > _gameData.Length - 1)
            {
                return;
            }
            EnsureSaveDirectory();

            string path = GetSlotPath(slot);
            string backupPath = GetBackupPath(slot);
            string tempPath = GetTempPath(slot);
            
            // The timestamp is formatted with the invariant culture so the stored digits do not
            // depend on the locale. It is set before serializing, so the file contains it.
            string currentUnixTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            _gameData[slot].SetString(SAVE_KEY_LAST_WRITE, currentUnixTime);
            
            Debug.Log($"[SaveManager] Writing save data for slot {slot} to '{path}'");
            // This is read before the main file is replaced. It decides whether the backup is
            // taken from the previous file or from the new one.
            bool fileExists = File.Exists(path);
            
            try
            {
                string json = JsonUtility.ToJson(_gameData[slot]);
                File.WriteAllText(tempPath, json);
                
                if (fileExists)
                {
                    try
                    {
                        // Failing to back up is logged and does not stop the write.
                        File.Copy(path, backupPath, overwrite: true);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[SaveManager] Failed to backup existing save for slot {slot}, proceeding with write");
                        Debug.LogException(ex);
                    }
                }
                
                // File.Move does not overwrite an existing target, so the main file is deleted
                // first.
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                
                File.Move(tempPath, path);
                
                // On a first save there was nothing to back up, so the new file is copied to the
                // backup to give the slot a backup straight away.
                if (!fileExists)
                {
                    try
                    {
                        File.Copy(path, backupPath, overwrite: true);
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning($"[SaveManager] Failed to create initial backup for slot {slot}");
                        Debug.LogException(ex);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[SaveManager] Exception writing save data for slot {slot}");
                Debug.LogException(e);
            
                // Removes a partly written temporary file. Errors during this cleanup are ignored
                // so they do not hide the original exception that was logged.
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Saves the current slot. It does nothing, and logs an error, if no slot has been loaded.
        /// </summary>
        public void WriteCurrent()
        {
            if (!IsSlotValid())
            {
                return;
            }
            WriteSlot(_currentSlot);
        }

        // Set methods
        public void SetFloat(string key, float value)
        {
            // The Set, TryGet, HasKey and DeleteKey wrappers all follow this pattern: check the
            // current slot, then forward to its GameData. Set calls on an invalid slot are dropped
            // after the log.
            if (!IsSlotValid())
            {
                return;
            }
            _gameData[_currentSlot].SetFloat(key, value);
        }

        public void SetInt(string key, int value)
        {
            if (!IsSlotValid())
            {
                return;
            }
            _gameData[_currentSlot].SetInt(key, value);
        }

        public void SetString(string key, string value)
        {
            if (!IsSlotValid())
            {
                return;
            }
            _gameData[_currentSlot].SetString(key, value);
        }

        public void SetObject(string key, object value)
        {
            if (!IsSlotValid())
            {
                return;
            }
            _gameData[_currentSlot].SetObject(key, value);
        }

        // Try-Get methods
        public bool TryGetFloat(string key, out float value)
        {
            if (!IsSlotValid())
            {
                value = 0.0f;
                return false;
            }
            return _gameData[_currentSlot].TryGetFloat(key, out value);
        }

        public bool TryGetInt(string key, out int value)
        {
            if (!IsSlotValid())
            {
                value = 0;
                return false;
            }
            return _gameData[_currentSlot].TryGetInt(key, out value);
        }

        public bool TryGetString(string key, out string value)
        {
            if (!IsSlotValid())
            {
                // Unlike GameData.TryGetString, this wrapper returns null, not string.Empty, when
                // there is no valid slot.
                value = null;
                return false;
            }
            return _gameData[_currentSlot].TryGetString(key, out value);
        }

        public bool TryGetObject<T>(string key, out T value) where T : class
        {
            if (!IsSlotValid())
            {
                value = null;
                return false;
            }
            return _gameData[_currentSlot].TryGetObject(key, out value);
        }

        public bool HasKey(string key)
        {
            if (!IsSlotValid())
            {
                return false;
            }
            return _gameData[_currentSlot].HasKey(key);
        }

        public bool DeleteKey(string key)
        {
            if (!IsSlotValid())
            {
                return false;
            }
            return _gameData[_currentSlot].DeleteKey(key);
        }

        /// <summary>
        /// Logs and returns false both before Initialise and when the current slot has no data, for
        /// example before any LoadSlot call.
        /// </summary>
        private bool IsSlotValid()
        {
            if (_gameData == null)
            {
                Debug.LogError($"[SaveManager] Save data not initialized. Call Initialise() first.");
                return false;
            }

            if (_currentSlot < 0 || _currentSlot >= _gameData.Length || _gameData[_currentSlot] == null)
            {
                Debug.LogError($"[SaveManager] Current slot {_currentSlot} is invalid or not loaded.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false for a missing file or an exception while reading or parsing. Callers then
        /// call Initialise on the result to build its lookups.
        /// </summary>
        private bool TryLoadGameData(string path, out GameData data)
        {
            if (!File.Exists(path))
            {
                data = null;
                return false;
            }
            
            try
            {
                string json = File.ReadAllText(path);
                data = JsonUtility.FromJson<GameData>(json);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"[SaveManager] Exception loading save data '" + path + "'");
                Debug.LogException(e);
                data = null;
                return false;
            }
        }
        
        private static string GetSaveDirectory()
        {
            // All slot, backup and temporary files share this folder, for example
            // saves/save_slot_0.json, saves/save_slot_0.bak.json and saves/save_slot_0.tmp for
            // slot 0.
            return Path.Combine(Application.persistentDataPath, "saves");
        }

        /// <summary>
        /// Called only before writing. Loading and deleting check that each file exists instead.
        /// </summary>
        private static void EnsureSaveDirectory()
        {
            string directory = GetSaveDirectory();
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        private static string GetSlotPath(int slot)
        {
            return Path.Combine(GetSaveDirectory(), $"save_slot_{slot}.json");
        }

        private static string GetBackupPath(int slot)
        {
            return Path.Combine(GetSaveDirectory(), $"save_slot_{slot}.bak.json");
        }

        private static string GetTempPath(int slot)
        {
            return Path.Combine(GetSaveDirectory(), $"save_slot_{slot}.tmp");
        }
    }
}
