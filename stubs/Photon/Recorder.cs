// Stand-in for Photon Voice's Recorder component (Photon.Voice.Unity): keeps its settings and opens the
// microphone while its VoiceConnection is in a room; nothing is transmitted.
using Photon.Voice;
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class Recorder : MonoBehaviour
    {
        private const int SamplingRateHz = 48000;

        [SerializeField]
        private bool transmitEnabled;

        [SerializeField]
        private DeviceInfo microphoneDevice;

        public bool TransmitEnabled
        {
            get => transmitEnabled;
            set => transmitEnabled = value;
        }

        public DeviceInfo MicrophoneDevice
        {
            get => microphoneDevice;
            set => microphoneDevice = value;
        }

        public IAudioDesc inputSource { get; private set; }

        internal bool IsRecording { get; private set; }

        public void RestartRecording()
        {
            if (IsRecording)
            {
                StopRecordingInternal();
                StartRecordingInternal();
            }
        }

        internal void StartRecordingInternal()
        {
            if (IsRecording)
            {
                return;
            }

            inputSource = new MicWrapper(microphoneDevice.IDString, SamplingRateHz);
            IsRecording = true;
        }

        internal void StopRecordingInternal()
        {
            if (!IsRecording)
            {
                return;
            }

            inputSource?.Dispose();
            inputSource = null;
            IsRecording = false;
        }

        private void OnDestroy()
        {
            StopRecordingInternal();
        }
    }
}
