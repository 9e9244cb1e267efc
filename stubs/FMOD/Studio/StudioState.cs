// Stand-in for the FMOD Studio runtime's own bookkeeping (FMOD.Studio): events, instances, banks, buses, VCAs, global parameters.
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace FMOD.Studio
{
    internal static class StudioState
    {
        private static readonly Dictionary<GUID, EventDescriptionState> _descriptions = new Dictionary<GUID, EventDescriptionState>();
        private static readonly Dictionary<string, GUID> _pathToGuid = new Dictionary<string, GUID>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<BankState> _banks = new List<BankState>();
        private static readonly Dictionary<string, float> _globalParameters = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        public static IntPtr SystemHandle { get; private set; } = Handles.Add(new object());

        public static double Clock { get; private set; }

        public static IReadOnlyList<BankState> Banks => _banks;

        public static Dictionary<string, float> GlobalParameters => _globalParameters;

        public static void Advance(double seconds)
        {
            if (seconds > 0)
            {
                Clock += seconds;
            }
        }

        public static void Clear()
        {
            Handles.Clear();
            _descriptions.Clear();
            _pathToGuid.Clear();
            _banks.Clear();
            _globalParameters.Clear();
            Clock = 0;
            SystemHandle = Handles.Add(new object());
        }

        public static GUID GuidForPath(string path)
        {
            if (_pathToGuid.TryGetValue(path, out GUID known))
            {
                return known;
            }
            // A path that was never loaded still gets a GUID here, hashed from its lower-cased
            // text. FMOD fails the lookup of a path that no loaded bank holds.
            return new GUID(new Guid(Hash(path.ToLowerInvariant())));
        }

        public static EventDescriptionState GetDescription(GUID id, string path)
        {
            if (!_descriptions.TryGetValue(id, out EventDescriptionState description))
            {
                description = new EventDescriptionState(id);
                _descriptions[id] = description;
            }
            if (!string.IsNullOrEmpty(path) && description.Path == null)
            {
                description.Path = path;
                _pathToGuid[path] = id;
            }
            return description;
        }

        public static PARAMETER_ID ParameterId(string owner, string name)
        {
            byte[] hash = Hash(owner + "/" + name.ToLowerInvariant());
            return new PARAMETER_ID
            {
                data1 = BitConverter.ToUInt32(hash, 0),
                data2 = BitConverter.ToUInt32(hash, 4)
            };
        }

        public static BankState FindBank(string name)
        {
            foreach (BankState bank in _banks)
            {
                if (string.Equals(bank.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return bank;
                }
            }
            return null;
        }

        public static BankState LoadBank(string name, bool isMaster)
        {
            var bank = new BankState(name, isMaster);
            _banks.Add(bank);
            return bank;
        }

        /// <summary>
        /// Only this bank's own bus and VCA handles become invalid. Event descriptions and
        /// instances are not tied to any bank here and stay valid, whereas FMOD invalidates those
        /// from an unloaded bank.
        /// </summary>
        public static void UnloadBank(BankState bank)
        {
            foreach (BusState bus in bank.Buses)
            {
                Handles.Remove(bus.Handle);
            }
            foreach (VCAState vca in bank.VCAs)
            {
                Handles.Remove(vca.Handle);
            }
            Handles.Remove(bank.Handle);
            _banks.Remove(bank);
        }

        public static BankState MasterBank()
        {
            foreach (BankState bank in _banks)
            {
                if (bank.IsMaster)
                {
                    return bank;
                }
            }
            return null;
        }

        private static byte[] Hash(string text)
        {
            return MD5.HashData(Encoding.UTF8.GetBytes(text));
        }
    }

    internal sealed class EventDescriptionState
    {
        private readonly Dictionary<string, PARAMETER_ID> _parameterIds = new Dictionary<string, PARAMETER_ID>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<(uint, uint), string> _parameterNames = new Dictionary<(uint, uint), string>();

        public EventDescriptionState(GUID id)
        {
            Id = id;
            Handle = Handles.Add(this);
        }

        public IntPtr Handle { get; }
        public GUID Id { get; }
        public string Path { get; set; }
        public int LengthMs { get; } = 0;
        public bool IsOneshot { get; } = false;

        public PARAMETER_ID Parameter(string name)
        {
            if (!_parameterIds.TryGetValue(name, out PARAMETER_ID id))
            {
                id = StudioState.ParameterId(Id.ToString(), name);
                _parameterIds[name] = id;
                _parameterNames[(id.data1, id.data2)] = name;
            }
            return id;
        }

        public string ParameterName(PARAMETER_ID id)
        {
            return _parameterNames.TryGetValue((id.data1, id.data2), out string name) ? name : null;
        }
    }

    internal sealed class EventInstanceState
    {
        private double _positionMs;
        private double _anchor;

        public EventInstanceState(EventDescriptionState description)
        {
            Description = description;
            Handle = Handles.Add(this);
            Attributes.forward.z = 1f;
            Attributes.up.y = 1f;
        }

        public IntPtr Handle { get; }
        public EventDescriptionState Description { get; }
        public PLAYBACK_STATE State { get; private set; } = PLAYBACK_STATE.STOPPED;
        public bool Released { get; private set; }
        public bool Paused { get; private set; }
        public float Volume { get; set; } = 1f;
        public float Pitch { get; private set; } = 1f;
        public ATTRIBUTES_3D Attributes;
        public readonly Dictionary<string, float> Parameters = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        public int TimelinePosition
        {
            get
            {
                double position = _positionMs;
                if (State == PLAYBACK_STATE.PLAYING && !Paused)
                {
                    // The position runs on the clock moved by Advance rather than on mixed audio,
                    // and it has no end. For example, started at clock 2.0, read at 2.5 with pitch
                    // 2: 0 + 0.5 * 1000 * 2 = 1000 ms.
                    position += (StudioState.Clock - _anchor) * 1000.0 * Pitch;
                }
                return (int)Math.Min(position, int.MaxValue);
            }
        }

        public void Start()
        {
            _positionMs = State == PLAYBACK_STATE.STOPPED ? _positionMs : 0;
            _anchor = StudioState.Clock;
            State = PLAYBACK_STATE.PLAYING;
        }

        public void Stop()
        {
            State = PLAYBACK_STATE.STOPPED;
            _positionMs = 0;
            if (Released)
            {
                Destroy();
            }
        }

        public void Release()
        {
            Released = true;
            if (State == PLAYBACK_STATE.STOPPED)
            {
                Destroy();
            }
        }

        public void SetPaused(bool paused)
        {
            Settle();
            Paused = paused;
        }

        public void SetPitch(float pitch)
        {
            Settle();
            Pitch = pitch;
        }

        public void SetTimelinePosition(int position)
        {
            _positionMs = position;
            _anchor = StudioState.Clock;
        }

        private void Settle()
        {
            _positionMs = TimelinePosition;
            _anchor = StudioState.Clock;
        }

        private void Destroy()
        {
            Handles.Remove(Handle);
        }
    }

    internal sealed class BankState
    {
        public BankState(string name, bool isMaster)
        {
            Name = name;
            IsMaster = isMaster;
            Handle = Handles.Add(this);
        }

        public IntPtr Handle { get; }
        public string Name { get; }
        public bool IsMaster { get; }
        public int RefCount { get; set; } = 1;
        public readonly List<BusState> Buses = new List<BusState>();
        public readonly List<VCAState> VCAs = new List<VCAState>();

        public BusState Bus(string path)
        {
            foreach (BusState bus in Buses)
            {
                if (string.Equals(bus.Path, path, StringComparison.OrdinalIgnoreCase))
                {
                    return bus;
                }
            }
            // Looking up an unknown path creates a new bus. FMOD's bus lookup fails for a path
            // that no loaded bank defines.
            var created = new BusState(path);
            Buses.Add(created);
            return created;
        }

        public VCAState VCA(string path)
        {
            foreach (VCAState vca in VCAs)
            {
                if (string.Equals(vca.Path, path, StringComparison.OrdinalIgnoreCase))
                {
                    return vca;
                }
            }
            var created = new VCAState(path);
            VCAs.Add(created);
            return created;
        }
    }

    internal sealed class BusState
    {
        public BusState(string path)
        {
            Path = path;
            Handle = Handles.Add(this);
        }

        public IntPtr Handle { get; }
        public string Path { get; }
        public float Volume { get; set; } = 1f;
        public bool Mute { get; set; }
        public bool Paused { get; set; }
    }

    internal sealed class VCAState
    {
        public VCAState(string path)
        {
            Path = path;
            Handle = Handles.Add(this);
        }

        public IntPtr Handle { get; }
        public string Path { get; }
        public float Volume { get; set; } = 1f;
    }
}
