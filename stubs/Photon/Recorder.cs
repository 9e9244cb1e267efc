// Stand-in for Photon Voice's Recorder component (Photon.Voice.Unity): keeps its settings and opens the
// microphone while its VoiceConnection is in a room. Each frame it reads the microphone in 20 ms frames at its
// sampling rate and, while transmit is on, hands each to the voice processors on its GameObject (FrameCaptured,
// as the game's BaseVoiceProcessor takes them); nothing is sent.
using POpusCodec.Enums;
using Photon.Voice;
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class Recorder : MonoBehaviour
    {
        private const int FrameMilliseconds = 20;

        [SerializeField]
        private bool transmitEnabled;

        [SerializeField]
        private DeviceInfo microphoneDevice;

        [SerializeField]
        private SamplingRate samplingRate = SamplingRate.Sampling24000;

        private float[] _frame;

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

            inputSource = new MicWrapper(microphoneDevice.IDString, (int)samplingRate);
            _frame = new float[(int)samplingRate * FrameMilliseconds / 1000];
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

        private void Update()
        {
            while (IsRecording && ((IAudioReader<float>)inputSource).Read(_frame))
            {
                if (transmitEnabled)
                {
                    gameObject.SendMessage("FrameCaptured", _frame, SendMessageOptions.DontRequireReceiver);
                }
            }
        }

        private void OnDestroy()
        {
            StopRecordingInternal();
        }
    }
}
