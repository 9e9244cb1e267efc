// Stand-in for Photon Voice's audio device and source types (DeviceInfo, IAudioDesc, IAudioReader, Photon.Voice).
using System;

namespace Photon.Voice
{
    public struct DeviceInfo
    {
        public DeviceInfo(string name)
        {
            IDString = name;
            Name = name;
        }

        public string IDString { get; }
        public string Name { get; }
        public bool IsDefault => IDString == null;
    }

    public interface IAudioDesc : IDisposable
    {
        int SamplingRate { get; }
        int Channels { get; }
        string Error { get; }
    }

    public interface IAudioReader<T> : IAudioDesc
    {
        bool Read(T[] buffer);
    }
}
