// Stand-in for FMOD for Unity's RuntimeManager (FMODUnity): starts the Studio system, loads the configured banks,
// creates instances and keeps instances attached to transforms positioned every frame. No sound.
using System;
using System.Collections.Generic;
using FMOD;
using FMOD.Studio;
using UnityEngine;

namespace FMODUnity
{
    public class RuntimeManager : MonoBehaviour
    {
        private sealed class Attachment
        {
            public EventInstance Instance;
            public Transform Transform;
            public Vector3 LastPosition;
            public bool DisableAutoRelease;
        }

        private static RuntimeManager _instance;
        private static bool _banksLoaded;
        private static readonly List<Attachment> _attachments = new List<Attachment>();

        static RuntimeManager()
        {
            PlayerLoop.Resetting += OnPlayerLoopReset;
        }

        public static FMOD.Studio.System StudioSystem
        {
            get
            {
                EnsureStarted();
                return new FMOD.Studio.System(StudioState.SystemHandle);
            }
        }

        public static bool HaveMasterBanksLoaded
        {
            get
            {
                EnsureStarted();
                foreach (string bank in Settings.Instance.MasterBanks)
                {
                    if (!HasBankLoaded(bank))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public static bool HaveAllBanksLoaded
        {
            get
            {
                EnsureStarted();
                foreach (string bank in BanksToLoad())
                {
                    if (StudioState.FindBank(bank) == null)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        private static void EnsureStarted()
        {
            if (_instance == null)
            {
                var go = new GameObject("FMOD.UnityIntegration.RuntimeManager");
                _instance = go.AddComponent<RuntimeManager>();
                DontDestroyOnLoad(go);
            }
            if (!_banksLoaded)
            {
                _banksLoaded = true;
                foreach (string bank in BanksToLoad())
                {
                    LoadBank(bank);
                }
            }
        }

        private static void OnPlayerLoopReset()
        {
            _instance = null;
            _banksLoaded = false;
            _attachments.Clear();
            StudioState.Clear();
        }

        private static IEnumerable<string> BanksToLoad()
        {
            foreach (string master in Settings.Instance.MasterBanks)
            {
                yield return master + ".strings";
                yield return master;
            }
            foreach (string bank in Settings.Instance.Banks)
            {
                yield return bank;
            }
        }

        /// <summary>
        /// loadSamples is ignored here, whereas in FMOD for Unity passing true also loads the
        /// bank's sample data.
        /// </summary>
        public static void LoadBank(string bankName, bool loadSamples = false)
        {
            EnsureStarted();
            BankState bank = StudioState.FindBank(bankName);
            if (bank != null)
            {
                bank.RefCount++;
                return;
            }
            StudioState.LoadBank(bankName, Settings.Instance.MasterBanks.Contains(bankName));
        }

        public static void UnloadBank(string bankName)
        {
            EnsureStarted();
            BankState bank = StudioState.FindBank(bankName);
            if (bank == null)
            {
                return;
            }
            bank.RefCount--;
            if (bank.RefCount <= 0)
            {
                StudioState.UnloadBank(bank);
            }
        }

        public static bool HasBankLoaded(string loadedBank)
        {
            EnsureStarted();
            return StudioState.FindBank(loadedBank) != null;
        }

        /// <summary>
        /// Only makes sure the system is started and returns at once, whereas FMOD for Unity's
        /// version waits until all sample data has loaded.
        /// </summary>
        public static void WaitForAllSampleLoading()
        {
            EnsureStarted();
        }

        public static EventDescription GetEventDescription(EventReference eventReference)
        {
            EnsureStarted();
            if (eventReference.IsNull)
            {
                throw new EventNotFoundException(eventReference.ToString());
            }
            GUID id = eventReference.Guid.IsNull ? StudioState.GuidForPath(eventReference.Path) : eventReference.Guid;
            return new EventDescription(StudioState.GetDescription(id, eventReference.Path).Handle);
        }

        public static EventInstance CreateInstance(EventReference eventReference)
        {
            GetEventDescription(eventReference).createInstance(out EventInstance instance);
            return instance;
        }

        public static EventInstance CreateInstance(string path)
        {
            return CreateInstance(ReferenceForPath(path));
        }

        private static EventReference ReferenceForPath(string path)
        {
            if (!string.IsNullOrEmpty(path) && path.StartsWith("{") && Guid.TryParse(path, out Guid guid))
            {
                return new EventReference { Guid = new GUID(guid) };
            }
            if (string.IsNullOrEmpty(path) || !(path.StartsWith("event:/") || path.StartsWith("snapshot:/")))
            {
                throw new EventNotFoundException(path);
            }
            return EventReference.Find(path);
        }

        public static void PlayOneShot(EventReference eventReference, Vector3 position = new Vector3())
        {
            EventInstance instance;
            try
            {
                instance = CreateInstance(eventReference);
            }
            catch (EventNotFoundException)
            {
                Debug.LogWarning("[FMOD] Event not found: " + eventReference);
                return;
            }
            instance.set3DAttributes(position.To3DAttributes());
            instance.start();
            instance.release();
        }

        public static void PlayOneShotAttached(EventReference eventReference, GameObject gameObject)
        {
            EventInstance instance;
            try
            {
                instance = CreateInstance(eventReference);
            }
            catch (EventNotFoundException)
            {
                Debug.LogWarning("[FMOD] Event not found: " + eventReference);
                return;
            }
            AttachInstanceToGameObject(instance, gameObject.transform);
            instance.start();
            instance.release();
        }

        public static void AttachInstanceToGameObject(EventInstance instance, Transform transform, bool disableAutoRelease = false)
        {
            EnsureStarted();
            DetachInstanceFromGameObject(instance);
            if (!instance.isValid() || transform == null)
            {
                return;
            }
            _attachments.Add(new Attachment
            {
                Instance = instance,
                Transform = transform,
                LastPosition = transform.position,
                DisableAutoRelease = disableAutoRelease
            });
            instance.set3DAttributes(transform.To3DAttributes());
        }

        public static void DetachInstanceFromGameObject(EventInstance instance)
        {
            _attachments.RemoveAll(a => a.Instance.handle == instance.handle);
        }

        public static Bus GetBus(string path)
        {
            EnsureStarted();
            BankState master = StudioState.MasterBank();
            if (master == null || string.IsNullOrEmpty(path) || !path.StartsWith("bus:/"))
            {
                throw new BusNotFoundException(path);
            }
            return new Bus(master.Bus(path).Handle);
        }

        public static VCA GetVCA(string path)
        {
            EnsureStarted();
            BankState master = StudioState.MasterBank();
            if (master == null || string.IsNullOrEmpty(path) || !path.StartsWith("vca:/"))
            {
                throw new VCANotFoundException(path);
            }
            return new VCA(master.VCA(path).Handle);
        }

        private void Update()
        {
            StudioState.Advance(Time.unscaledDeltaTime);
            float dt = Time.deltaTime;
            for (int i = _attachments.Count - 1; i >= 0; i--)
            {
                Attachment attachment = _attachments[i];
                if (!attachment.Instance.isValid())
                {
                    _attachments.RemoveAt(i);
                    continue;
                }
                if (attachment.Transform == null)
                {
                    _attachments.RemoveAt(i);
                    if (!attachment.DisableAutoRelease)
                    {
                        attachment.Instance.release();
                    }
                    continue;
                }
                Vector3 position = attachment.Transform.position;
                ATTRIBUTES_3D attributes = attachment.Transform.To3DAttributes();
                if (dt > 0f)
                {
                    attributes.velocity = ((position - attachment.LastPosition) / dt).ToFMODVector();
                }
                attachment.LastPosition = position;
                attachment.Instance.set3DAttributes(attributes);
            }
        }
    }
}
