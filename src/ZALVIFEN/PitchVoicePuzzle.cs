/*
 * Runs a sequence of sung-note stages inside a trigger volume. Pawns that carry PawnVoiceDSP are
 * added and removed as their colliders enter and leave, and each frame the loudest active one is
 * chosen. On the server, that pawn's pitch must stay within a stage's semitone range for the
 * stage's duration to advance _stage. After the last stage, _completed is set and OnCompleted is
 * raised; both _stage and _completed are SyncVars. On clients, the same pawn drives text and a
 * feedback colour that are kept locally, and a host runs both paths in one Update.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

namespace ZALVIFEN
{
    public class PitchVoicePuzzle : NetworkBehaviour, IPuzzle
    {
        /// <summary>
        /// Target note, octave and hold time for one step; SemitoneRange is how many semitones
        /// either side of the target still count on the server.
        /// </summary>
        [Serializable]
        public class Stage
        {
            public PawnVoiceDSP.NoteName Note;
            [Range(2, 6)]
            public int Octave;
            [Range(0.01f, 4f)]
            public float Duration;
            [Range(0, 6)]
            public int SemitoneRange = 1;
        }

        [SerializeField] private Stage[] _stages;

        [SerializeField] private TMPro.TMP_Text _targetText;
        [SerializeField] private TMPro.TMP_Text _noteText;
        [SerializeField] private Renderer _feedbackRenderer;

        [SerializeField] private Color _lowAccuracyColor = Color.red;
        [SerializeField] private Color _highAccuracyColor = Color.green;
        [SerializeField] private Color _completionColor = Color.white;
        [SerializeField, Range(0.1f, 10f)] private float _colorLerpSpeed = 2f;
        [SerializeField, Range(0.1f, 10f)] private float _durationLerpSpeed = 1.5f;
        [SerializeField, Range(1f, 24f)] private float _semitoneFeedbackRange = 12f;

        /// <summary>
        /// Index into _stages. After completion it is held at the last index, so client code can
        /// still read _stages[_stage].
        /// </summary>
        [SyncVar] private int _stage;
        [SyncVar] private bool _completed;

        public bool IsCompleted => _completed;
        public string PuzzleType => "PitchVoice";
        public event Action<IPuzzle> OnCompleted;

        private List<PawnVoiceDSP> _pawns;
        private Material _feedbackMaterial;

        // Client-side visual state — NO network resources
        private float _smoothedColor;
        private float _smoothedDuration;
        /// <summary>
        /// Starts at -1 in Awake so the target text is built on the first client frame.
        /// </summary>
        private int _cachedStage;
        /// <summary>
        /// Server-side hold timer for the current stage. It is reset whenever the pitch leaves the
        /// range, no pawn is active, or a stage is passed.
        /// </summary>
        private float _currentStageDuration;

        private void Awake()
        {
            _cachedStage = -1;
            _pawns = new List<PawnVoiceDSP>();
            // Renderer.material gives this renderer its own material instance, so the colour
            // changes below do not alter the shared asset.
            _feedbackMaterial = _feedbackRenderer.material;
        }

        private void Update()
        {
            // A host is both server and client, so both branches run in the same frame.
            if (isServer) UpdateServer();
            if (isClient) UpdateClient();
        }

        // ══════════════════════════════════════════
        //  SERVER — only game logic, zero visual state
        // ══════════════════════════════════════════

        private void UpdateServer()
        {
            if (_completed || _stages.Length == 0) return;

            PruneNullPawns();
            if (!TryGetLoudestPawn(out var loudest)) { _currentStageDuration = 0f; return; }

            var targetStage = _stages[_stage];
            // Target MIDI comes from octave and note: A4 is (4+1)*12 + 9 = 69. The pawn's
            // frequency is rounded back to the nearest MIDI number with the same formula
            // PawnVoiceDSP uses.
            int targetMidi = (targetStage.Octave + 1) * 12 + (int)targetStage.Note;
            int currentMidi = Mathf.RoundToInt(69f + 12f * Mathf.Log(loudest.Frequency / 440f, 2f));

            // With SemitoneRange 1 and target 69, readings of 68, 69 or 70 count; any other
            // reading clears the hold timer.
            if (Mathf.Abs(currentMidi - targetMidi) <= targetStage.SemitoneRange)
            {
                _currentStageDuration += Time.deltaTime;

                if (_currentStageDuration >= targetStage.Duration)
                {
                    _stage += 1;
                    _currentStageDuration = 0f;

                    // Passing the last stage clamps the index back so it stays valid and marks
                    // completion, and the early return at the top of UpdateServer then stops
                    // further checks.
                    if (_stage >= _stages.Length)
                    {
                        _stage = _stages.Length - 1;
                        _completed = true;
                        OnCompleted?.Invoke(this);
                    }
                }
            }
            else
            {
                _currentStageDuration = 0f;
            }
        }

        // ══════════════════════════════════════════
        //  CLIENT — visual state lives here, never synced
        // ══════════════════════════════════════════

        private void UpdateClient()
        {
            if (_stages.Length == 0) return;

            // Clients do not prune the list; TryGetLoudestPawn skips destroyed entries itself.
            bool hasPawn = TryGetLoudestPawn(out var loudest);
            float rawColor = hasPawn ? CalculatePitchFeedback(loudest) : 0f;

            // Note display
            if (hasPawn && loudest.IsActive)
                _noteText.text = $"{PawnVoiceDSP.GetNoteName(loudest.Note)}:{loudest.Octave}:{loudest.NoteLength:F2}";

            // Target text — rebuild only when stage changes
            if (_stages.Length > 0 && _cachedStage != _stage)
            {
                var s = _stages[_stage];
                _targetText.text = $"{PawnVoiceDSP.GetNoteName((int)s.Note)}:{s.Octave}:{s.Duration:F2}";
                _cachedStage = _stage;
            }

            // Completed — lock to completion state
            if (_completed)
            {
                _targetText.text = string.Empty;
                _feedbackMaterial.color = _completionColor;
                return;
            }

            // Smooth color — pure local float, no sync
            _smoothedColor = Mathf.Lerp(_smoothedColor, rawColor, Time.deltaTime * _colorLerpSpeed);

            // Duration bar — only grows near full accuracy, reset to 0 the instant accuracy drops
            if (rawColor >= 0.95f)
                _smoothedDuration = Mathf.Lerp(_smoothedDuration, rawColor, Time.deltaTime * _durationLerpSpeed);
            else
                _smoothedDuration = 0f;  // instant reset the moment they drop below 95%

            // Colour moves from the low to the high accuracy colour with accuracy, then toward the
            // completion colour as the duration value rises.
            Color low = Color.Lerp(_lowAccuracyColor, _highAccuracyColor, _smoothedColor);
            _feedbackMaterial.color = Color.Lerp(low, _completionColor, _smoothedDuration);
        }

        private float CalculatePitchFeedback(PawnVoiceDSP pawn)
        {
            var target = _stages[_stage];
            int targetMidi = (target.Octave + 1) * 12 + (int)target.Note;
            int currentMidi = Mathf.RoundToInt(69f + 12f * Mathf.Log(pawn.Frequency / 440f, 2f));

            int semitoneDistance = Mathf.Abs(currentMidi - targetMidi);
            // A distance of 3 semitones with range 12 gives 1 - 3/12 = 0.75; a distance of 12 or
            // more gives 0.
            float accuracy = Mathf.Clamp01(1f - (semitoneDistance / _semitoneFeedbackRange));

            // Near-perfect pitch is pulled toward 1 by how much of the stage's duration the pawn
            // has held its note, using the pawn's own NoteLength rather than the server timer.
            // With range 24, a distance of 1 gives 0.958, and holding the note for half the
            // duration lifts it to about 0.979.
            if (accuracy >= 0.95f)
            {
                float holdProgress = Mathf.Clamp01(pawn.NoteLength / target.Duration);
                accuracy = Mathf.Lerp(accuracy, 1f, holdProgress);
            }

            return accuracy;
        }

        private bool TryGetLoudestPawn(out PawnVoiceDSP loudest)
        {
            loudest = null;
            float maxVol = 0f;
            // Comparing with strict greater-than against a start of 0 means silent pawns are never
            // picked; among equal volumes, the first one found scanning from the end wins.
            for (int i = _pawns.Count - 1; i >= 0; i--)
            {
                var pawn = _pawns[i];
                if (pawn == null || !pawn.IsActive) continue;
                if (pawn.Volume <= maxVol) continue;
                maxVol = pawn.Volume;
                loudest = pawn;
            }
            return loudest != null;
        }

        private void PruneNullPawns()
        {
            // Iterates backwards so RemoveAt does not shift an unchecked element into the current
            // index.
            for (int i = _pawns.Count - 1; i >= 0; i--)
                if (_pawns[i] == null) _pawns.RemoveAt(i);
        }

        private void OnTriggerEnter(Collider other)
        {
            // Contains stops a pawn with several colliders, or one that re-enters, from being
            // listed twice.
            if (other.TryGetComponent<PawnVoiceDSP>(out var pawn) && !_pawns.Contains(pawn))
                _pawns.Add(pawn);
        }

        private void OnTriggerExit(Collider other)
        {
            if (other.TryGetComponent<PawnVoiceDSP>(out var pawn))
                _pawns.Remove(pawn);
        }
    }
}
