// Stand-in for Photon Voice's VoiceConnection component (Photon.Voice.Unity): runs its client, whose callbacks
// fire from Update, and opens its recorders' microphones while the client is in a room. No audio travels.
using System;
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class VoiceConnection : MonoBehaviour
    {
        [SerializeField]
        private Recorder primaryRecorder;

        [SerializeField]
        private GameObject speakerPrefab;

        [NonSerialized]
        private LoadBalancingClient _client;

        [NonSerialized]
        private List<Recorder> _recorders;

        public LoadBalancingClient Client => _client ??= new LoadBalancingClient();

        public Recorder PrimaryRecorder
        {
            get => primaryRecorder;
            set => primaryRecorder = value;
        }

        public GameObject SpeakerPrefab
        {
            get => speakerPrefab;
            set => speakerPrefab = value;
        }

        public virtual bool AlwaysUsePrimaryRecorder => false;

        private List<Recorder> Recorders => _recorders ??= new List<Recorder>();

        public bool AddRecorder(Recorder rec)
        {
            if (rec == null || Recorders.Contains(rec))
            {
                return false;
            }

            Recorders.Add(rec);
            return true;
        }

        public bool RemoveRecorder(Recorder rec)
        {
            if (rec == null || !Recorders.Remove(rec))
            {
                return false;
            }

            if (!(AlwaysUsePrimaryRecorder && rec == primaryRecorder))
            {
                rec.StopRecordingInternal();
            }

            return true;
        }

        public virtual bool ConnectUsingSettings(AppSettings overwriteSettings = null)
        {
            return Client.ConnectUsingSettings(overwriteSettings ?? PhotonAppSettings.Instance.AppSettings);
        }

        protected virtual void Awake()
        {
        }

        protected virtual void Update()
        {
            Client.Service();
            UpdateRecording();
        }

        protected virtual void OnDestroy()
        {
            Client.DropConnection();

            foreach (Recorder rec in ActiveRecorders())
            {
                rec.StopRecordingInternal();
            }
        }

        /// <summary>
        /// Nothing in this stub calls this, because no remote voice ever arrives; Photon calls it
        /// when a remote voice stream starts, to get a Speaker for that stream.
        /// </summary>
        protected virtual Speaker InstantiateSpeakerForRemoteVoice(int playerId, byte voiceId, object userData)
        {
            return InstantiateSpeakerPrefab(gameObject, false);
        }

        protected Speaker InstantiateSpeakerPrefab(GameObject parent, bool destroyOnRemoteLeave)
        {
            GameObject instance;
            if (speakerPrefab == null)
            {
                instance = new GameObject("Speaker");
                if (parent != null)
                {
                    instance.transform.SetParent(parent.transform, false);
                }
            }
            else
            {
                instance = parent != null ? Instantiate(speakerPrefab, parent.transform) : Instantiate(speakerPrefab);
            }

            Speaker speaker = instance.GetComponentInChildren<Speaker>();
            if (speaker == null)
            {
                if (instance.GetComponent<AudioSource>() == null)
                {
                    instance.AddComponent<AudioSource>();
                }

                speaker = instance.AddComponent<Speaker>();
            }

            return speaker;
        }

        private void UpdateRecording()
        {
            bool inRoom = Client.InRoom;
            foreach (Recorder rec in ActiveRecorders())
            {
                if (inRoom)
                {
                    rec.StartRecordingInternal();
                }
                else
                {
                    rec.StopRecordingInternal();
                }
            }
        }

        private IEnumerable<Recorder> ActiveRecorders()
        {
            foreach (Recorder rec in Recorders)
            {
                if (rec != null)
                {
                    yield return rec;
                }
            }

            if (AlwaysUsePrimaryRecorder && primaryRecorder != null && !Recorders.Contains(primaryRecorder))
            {
                yield return primaryRecorder;
            }
        }
    }
}
