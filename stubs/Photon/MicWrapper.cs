// Stand-in for Photon Voice's Unity microphone source (MicWrapper, Photon.Voice.Unity).
using Photon.Voice;
using UnityEngine;

namespace Photon.Voice.Unity
{
    public class MicWrapper : IAudioReader<float>
    {
        private readonly string _device;

        public AudioClip mic;

        public MicWrapper(string device, int suggestedFrequency)
        {
            _device = device;
            SamplingRate = suggestedFrequency;
            Channels = 1;
            mic = Microphone.Start(device, true, 1, suggestedFrequency);
            if (mic == null)
            {
                Error = "[PV] MicWrapper: microphone " + (device ?? "(default)") + " could not be started";
            }
        }

        public int SamplingRate { get; }
        public int Channels { get; }
        public string Error { get; private set; }

        // No audio is captured in this process, so there is never a frame to hand over.
        public bool Read(float[] buffer)
        {
            return false;
        }

        public void Dispose()
        {
            if (mic != null)
            {
                Microphone.End(_device);
                mic = null;
            }
        }
    }
}
