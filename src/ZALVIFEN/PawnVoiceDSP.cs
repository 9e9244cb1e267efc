/*
 * Turns the local player's analysed microphone pitch and loudness into a held MIDI note and shares
 * it with the other players. On the owning client, Update reads the newest entries of the VoiceDSP
 * downsampled buffers and snaps the frequency to the nearest MIDI note within a Hz tolerance. It
 * also counts how long the same note is held, and each non-silent frame it sends a single packed
 * int through CmdSync. The server stores that int in a SyncVar whose hook unpacks it into the same
 * fields on the other copies, while the local player keeps its own values. Static helpers convert
 * between MIDI numbers, notes, octaves, frequencies and names.
 */
using System.Linq;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class PawnVoiceDSP : NetworkBehaviour
    {
        public enum NoteName { C, Cs, D, Ds, E, F, Fs, G, Gs, A, As, B }

        /// <summary>
        /// Indexed by note number 0 to 11 in the same order as NoteName, so GetNoteName throws for
        /// any index outside that range.
        /// </summary>
        private static readonly string[] NotesNames = new string[]
        {
            "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"
        };

        private VoiceDSP _dsp;

        /// <summary>
        /// Bits 0-7 hold the MIDI note, bits 8-15 the note length in 1/64 s steps, bits 16-23 the
        /// volume in 1/255 steps and bit 24 the active flag; see PackData.
        /// </summary>
        [SyncVar(hook = nameof(OnSync))]
        private int _sync; // packs midi, noteLength, volume, isActive

        private int _midi;
        private float _noteLength, _frequency, _volume;
        private float _inactiveTimer;
        private bool _isActive;

        /// <summary>
        /// Largest gap in Hz between the measured pitch and the nearest equal-tempered note for the
        /// reading to count as that note; see TryGetMidiNote.
        /// </summary>
        [SerializeField, Range(0f, 20f)] private float _noteToleranceHz = 5f;
        [SerializeField, Range(0f, 1f)] private float _volumeThreshold = 0.05f;
        /// <summary>
        /// Seconds the volume must stay under _volumeThreshold before the pawn is marked inactive
        /// and a zeroed state is sent.
        /// </summary>
        [SerializeField] private float _inactiveTimeout = 0.5f;

        public const float MaxNoteLength = 4f;

        public int Midi => _midi;
        /// <summary>
        /// MIDI 60 gives note 0 and octave 60/12 - 1 = 4, that is C4.
        /// </summary>
        public int Note => _midi % 12;
        public int Octave => _midi / 12 - 1;
        public float NoteLength => _noteLength;
        public float Frequency => _frequency;
        public float Volume => _volume;
        public bool IsActive => _isActive;

        public override void OnStartClient()
        {
            // Only the owning client analyses its own voice; the other copies get their values
            // through OnSync.
            if (!isLocalPlayer) return;

            if (Service.Get(out VoiceManager vm))
                _dsp = vm.gameObject.GetComponent<VoiceDSP>();
        }

        private void Update()
        {
            if (!isLocalPlayer) return;

            // Read analysed data from VoiceDSP
            _volume = _dsp.DownsampledVolumeBuffer.Last();
            float freq = _dsp.DownsampledFrequencyBuffer.Last();

            // Handle inactivity
            if (_volume < _volumeThreshold)
            {
                _inactiveTimer += Time.deltaTime;
                // The inactive state is sent once, on the frame the timeout is passed; later quiet
                // frames return without sending anything.
                if (_inactiveTimer >= _inactiveTimeout && _isActive)
                {
                    _isActive = false;
                    _midi = 0;
                    _noteLength = 0f;
                    CmdSync(PackData(0, 0f, 0f, false));
                }
                return;
            }

            if (!_isActive)
            {
                _isActive = true;
            }
            _inactiveTimer = 0f;

            // Handle active note
            int newMidi;
            // If the pitch is not close enough to any note, the previous note and its length are
            // kept, but the current volume is still sent below.
            if (TryGetMidiNote(freq, _noteToleranceHz, out newMidi))
            {
                // The same note adds the frame time to its length, while a new note restarts the
                // count at zero.
                if (newMidi == _midi)
                {
                    _noteLength += Time.deltaTime;
                }
                else
                {
                    _noteLength = 0f;
                    _midi = newMidi;
                }
            }

            // Send immediately
            CmdSync(PackData(_midi, _noteLength, _volume, _isActive));
        }

        [Command]
        private void CmdSync(int sync)
        {
            // Runs on the server. OnSync is called by hand with the old and new values before the
            // value is stored, so the server's copy also unpacks the data and updates its
            // frequency.
            OnSync(_sync, sync);
            _sync = sync;
        }

        private void OnSync(int o, int n)
        {
            // The local player already holds fresher values from Update, so only remote copies
            // overwrite their fields from the packed int; the frequency is always recomputed from
            // _midi.
            if (!isLocalPlayer)
                UnpackData(n, out _midi, out _noteLength, out _volume, out _isActive);
            _frequency = FrequencyFromMidi(_midi);
        }

        // Bit-packing 4 values into one int
        private static int PackData(int midi, float noteLength, float volume, bool isActive)
        {
            // Length is quantised to 1/64 s and clamped to 255, so about 3.98 s is the largest
            // value that survives. For example, 1.5 s becomes 96 and unpacks to 1.5, and volume
            // 0.5 becomes 128 and unpacks to about 0.502.
            int len = Mathf.Clamp(Mathf.RoundToInt(noteLength * 64f), 0, 255);
            int vol = Mathf.Clamp(Mathf.RoundToInt(volume * 255f), 0, 255);
            return (midi & 0xFF) | ((len & 0xFF) << 8) | ((vol & 0xFF) << 16) | ((isActive ? 1 : 0) << 24);
        }

        private static void UnpackData(int packed, out int midi, out float noteLength, out float volume, out bool isActive)
        {
            midi = packed & 0xFF;
            int len = (packed >> 8) & 0xFF;
            int vol = (packed >> 16) & 0xFF;
            int act = (packed >> 24) & 0x1;
            noteLength = len / 64f;
            volume = vol / 255f;
            isActive = act == 1;
        }

        private static bool TryGetMidiNote(float frequency, float toleranceHz, out int midi)
        {
            midi = 0;
            if (frequency <= 0f)
                return false;

            // Finds the nearest note using MIDI 69 = 440 Hz. 445 Hz gives 69 + 12·log2(445/440) ≈
            // 69.2, which rounds to 69 with a target of 440 Hz; that is 5 Hz off, so it passes
            // with the default tolerance. Non-positive input returns false with midi 0.
            midi = Mathf.RoundToInt(69f + 12f * Mathf.Log(frequency / 440f, 2f));
            float target = 440f * Mathf.Pow(2f, (midi - 69) / 12f);
            return Mathf.Abs(frequency - target) <= toleranceHz;
        }

        public static void GetNoteAndOctaveFromMidi(int midi, out int note, out int octave)
        {
            note = midi % 12;
            octave = midi / 12 - 1;
        }

        public static float FrequencyFromMidi(int midi)
        {
            return 440f * Mathf.Pow(2f, (midi - 69) / 12f);
        }

        public static float FrequencyFromNoteAndOctave(int note, int octave)
        {
            // Reverses the Note/Octave split: note 9 and octave 4 give 69, hence 440 Hz.
            int midi = (octave + 1) * 12 + note;
            return FrequencyFromMidi(midi);
        }

        public static string GetNoteName(int note) => NotesNames[note];
    }
}
