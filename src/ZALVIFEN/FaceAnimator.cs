/*
 * Drives a networked character's face from the owner's own microphone. Once Photon Voice's
 * recorder exposes its microphone clip, a local looping AudioSource plays that clip. Each
 * LateUpdate reads an FFT spectrum from it to turn frequency bands into phoneme weights, while jaw
 * opening follows the volume of a PawnVoiceDSP on the same object. Only the owning client smooths
 * these weights and writes them as animator floats, and it also fires blink triggers through the
 * NetworkAnimator on a random schedule. Setup starts in OnStartClient, and _microphoneInitialized
 * keeps the per-frame analysis off until microphone playback has begun.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Mirror;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;
using UnityEngine.Audio;

namespace ZALVIFEN
{
    public class FaceAnimator : NetworkBehaviour
    {
        /// <summary>
        /// If left empty, OnStartClient looks for one on the same GameObject. If none is found,
        /// setup stops there: no spectrum buffer, no phoneme mapping and no blinking.
        /// </summary>
        [SerializeField] private NetworkAnimator networkAnimator;
        [SerializeField] private PawnMaterial pawnMaterial;

        [Header("Blend Shape Clamping")]
        [SerializeField]
        private bool clampBlendShapes = true;
        
        /// <summary>
        /// When clamping is on and this is empty, OnStartClient takes the first SkinnedMeshRenderer
        /// found among the children.
        /// </summary>
        [SerializeField]
        private SkinnedMeshRenderer faceRenderer;

        [Header("Animation")]
        [SerializeField] private float responseSpeed = 20f;
        /// <summary>
        /// Both speeds are multiplied by Time.deltaTime to form a Lerp factor. At 20 and 60 fps
        /// that gives about 0.33 per frame. Below 20 fps the factor passes 1, Lerp clamps it, and
        /// the value snaps straight to its target.
        /// </summary>
        [SerializeField] private float jawResponseSpeed = 20f;

        [Header("Phonemes")]
        [SerializeField]
        private Phoneme[] phonemes = new Phoneme[]
        {
            new Phoneme
            {
                // Each entry's Hz limits, together with the spectrum size and output sample rate,
                // go to CalculateSpectrumIndices, which supplies the startIndex/endIndex that
                // ProcessPhonemes reads. The multiplier scales the very small FFT magnitudes up
                // toward the 0..1 range before clamping. The Tongue band covers almost the whole
                // range, so it overlaps every other band.
                type = PhonemeType.Tongue,
                minFrequency = 20,
                maxFrequency = 8000,
                multiplier = 5000f
            },
            new Phoneme
            {
                type = PhonemeType.EE,
                minFrequency = 4000,
                maxFrequency = 7000,
                multiplier = 5000f
            },
            new Phoneme
            {
                type = PhonemeType.OO,
                minFrequency = 250,
                maxFrequency = 500,
                multiplier = 2000f
            },
            new Phoneme
            {
                type = PhonemeType.UU,
                minFrequency = 500,
                maxFrequency = 800,
                multiplier = 2000f
            }
        };

        [Header("Jaw Movement")]
        [SerializeField] private bool enableJawMovement = true;
        /// <summary>
        /// Hashed in InitializePhonemes, so changing it at runtime has no effect until that method
        /// runs again.
        /// </summary>
        [SerializeField] private string jawAnimationParameter = "Face_JawOpen";
        [SerializeField] private float jawMultiplier = 1f;
        [SerializeField] private AnimationCurve jawResponseCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        /// <summary>
        /// Compared after jawMultiplier is applied: any scaled volume below this value gives a
        /// closed jaw.
        /// </summary>
        [Range(0f, 1f)][SerializeField] private float jawThreshold = 0.01f;
        
        [System.NonSerialized] private int _jawParameterHash;
        [System.NonSerialized] private float _jawCurrentValue;
        [System.NonSerialized] private float _jawTargetValue;
        /// <summary>
        /// Holds the clamped 0..1 volume before the response curve, and is exposed through
        /// JawVolumeValue. _jawTargetValue holds the value after the curve.
        /// </summary>
        [System.NonSerialized] private float _jawVolumeValue;

        [Header("Audio Input")]
        [SerializeField] private AudioMixerGroup _mixerGroup;

        private Dictionary<PhonemeType, int> _phonemeIndexMap = new Dictionary<PhonemeType, int>();
        private AudioSource _audioSource;
        private bool _microphoneInitialized;
        /// <summary>
        /// Used with Microphone.GetPosition. If empty, UpdateAudioAnalysis skips moving playback to
        /// the write head.
        /// </summary>
        private string _microphoneDeviceName;
        /// <summary>
        /// Allocated with spectrumSize entries in OnStartClient and OnValidate. Unity's
        /// GetSpectrumData needs a power-of-two length between 64 and 8192.
        /// </summary>
        private float[] _spectrumData;

        [Header("Frequency Analysis")]
        [SerializeField] private int spectrumSize = 256;

        [Header("Blinking")]
        [SerializeField] private bool enableBlinking = true;
        /// <summary>
        /// The gap between blinks is drawn uniformly between these two values. The very first blink
        /// waits a random 0..minBlinkInterval instead.
        /// </summary>
        [SerializeField, Range(1f, 60f)] private float minBlinkInterval = 15f;
        [SerializeField, Range(1f, 60f)] private float maxBlinkInterval = 20f;
        [SerializeField, Range(0f, 1f)] private float doubleBlinkChance = 0.2f;
        [SerializeField, Range(0.05f, 0.5f)] private float doubleBlinkGap = 0.12f;
        [SerializeField] private string blinkTriggerName = "Blink";
        private int _blinkTriggerHash;
        private Coroutine _blinkingCoroutine;

        private PawnVoiceDSP _voiceDSP;

        /// <summary>
        /// Returns the analysis buffer itself, which UpdateAudioAnalysis overwrites on every frame
        /// it runs.
        /// </summary>
        public float[] SpectrumDataCopy => _spectrumData;
        public Phoneme[] Phonemes => phonemes;
        public float JawVolumeValue => _jawVolumeValue;

        private void Awake()
        {
            // If no PawnVoiceDSP is present, ProcessJawVolumeFromVoiceDSP keeps the jaw target at
            // zero.
            _voiceDSP = GetComponent<PawnVoiceDSP>();
        }

        

        /// <summary>
        /// Runs on every client. Phoneme mapping and the spectrum buffer are set up for all
        /// instances, but only the owner starts the microphone, blinking and the device-change
        /// subscription.
        /// </summary>
        public override void OnStartClient()
        {
            base.OnStartClient();
            
            if (networkAnimator == null)
            {
                networkAnimator = GetComponent<NetworkAnimator>();
                if (networkAnimator == null)
                {
                    Debug.LogError("NetworkAnimator not found on FaceAnimator. Animation sync will not work properly.");
                    return;
                }
            }

            // Initialize all systems
            InitializePhonemes();
            // Buffer length must match spectrumSize, because GetSpectrumData fills exactly this
            // many bins.
            _spectrumData = new float[spectrumSize];

            // Validate blend shape clamping dependencies
            if (clampBlendShapes && faceRenderer == null)
            {
                faceRenderer = GetComponentInChildren<SkinnedMeshRenderer>();
                 if(faceRenderer == null)
                {
                    Debug.LogWarning($"[FaceAnimator] Blend shape clamping is enabled, but no SkinnedMeshRenderer could be found to clamp.", this);
                }
            }

            // Remote copies get no microphone source, so their _audioSource stays null and their
            // per-frame analysis returns straight away.
            if (isOwned)
            {
                _blinkTriggerHash = Animator.StringToHash(blinkTriggerName);
                _blinkingCoroutine = StartCoroutine(BlinkingRoutine());
                StartCoroutine(InitializeLocalVoice());
                
                // Subscribe to microphone device changes
                if (Service.Get<VoiceManager>(out var voiceManager))
                {
                    // Removed again in OnDestroy, so a destroyed pawn is not called back on a
                    // device change.
                    voiceManager.OnMicrophoneDeviceChanged += OnMicrophoneDeviceChanged;
                }
            }
        }

        /// <summary>
        /// Runs once at client start with the current output sample rate, again after microphone
        /// playback begins, and again whenever OnValidate sees a new spectrum size. Each run resets
        /// every phoneme's smoothed and target values and the jaw values to zero.
        /// </summary>
        private void InitializePhonemes()
        {
            _phonemeIndexMap.Clear();
            // GetSpectrumData covers 0 Hz up to half this rate. For example, at 48000 Hz with 256
            // bins, each bin is 24000 / 256 ≈ 93.75 Hz wide.
            float sampleRate = AudioSettings.outputSampleRate;
            
            for (int i = 0; i < phonemes.Length; i++)
            {
                var phoneme = phonemes[i];
                
                // Pre-calculate parameter hash
                phoneme.parameterHash = Animator.StringToHash(phoneme.AnimationParameter);
                
                // Reset values
                phoneme.currentValue = 0f;
                phoneme.targetValue = 0f;
                
                // Calculate frequency band mapping
                phoneme.CalculateSpectrumIndices(spectrumSize, sampleRate);
                
                _phonemeIndexMap[phoneme.type] = i;
            }

            // Initialize jaw movement
            _jawParameterHash = Animator.StringToHash(jawAnimationParameter);
            _jawCurrentValue = 0f;
            _jawTargetValue = 0f;
            _jawVolumeValue = 0f;
        }

        private void OnDestroy()
        {
            // Unsubscribe from microphone device changes
            if (Service.Get<VoiceManager>(out var voiceManager))
            {
                voiceManager.OnMicrophoneDeviceChanged -= OnMicrophoneDeviceChanged;
            }
            
            StopAllCoroutines();

            // Clean up audio source if it's a separate GameObject
            if (_audioSource != null && _audioSource.gameObject != gameObject)
            {
                Destroy(_audioSource.gameObject);
            }
        }

        /// <summary>
        /// Waits for the recorder, attaches its microphone clip to a looping AudioSource, and waits
        /// up to 5 s for the capture position to move. It then starts playback at that position and
        /// sets _microphoneInitialized. Any failure leaves the flag false, so analysis stays off.
        /// </summary>
        private IEnumerator InitializeLocalVoice()
        {
            if (!Service.Get<VoiceManager>(out var voiceManager))
            {
                yield break;
            }

            var recorder = voiceManager.PrimaryRecorder;

            // Wait until the recorder has initialized its microphone input
            while (recorder.inputSource == null)
            {
                Debug.Log("[FaceAnimator] Waiting for PrimaryRecorder to initialize input source...");
                yield return new WaitForSeconds(0.5f);
            }

            // Needs the input source to be a float reader that is a MicWrapper holding a non-null
            // clip. Anything else ends setup with an error.
            if (recorder.inputSource is not IAudioReader<float> audioReader ||
                audioReader is not MicWrapper micWrapper ||
                micWrapper.mic == null)
            {
                Debug.LogError("[FaceAnimator] Failed to get MicWrapper or microphone clip from Photon Voice.");
                yield break;
            }

            // Reused on later runs, for example after RestartMicrophone, so restarts do not pile
            // up extra GameObjects.
            if (_audioSource == null)
            {
                GameObject audioGO = new("Local Voice Audio Source");
                _audioSource = audioGO.AddComponent<AudioSource>();
                _audioSource.playOnAwake = false;
            }

            _audioSource.clip = micWrapper.mic;
            _audioSource.loop = true;
            _audioSource.outputAudioMixerGroup = _mixerGroup;

            // Store the microphone device name for position tracking
            _microphoneDeviceName = voiceManager.Device;
            // Falls back to the recorder's own device ID when VoiceManager reports no device.
            if (string.IsNullOrEmpty(_microphoneDeviceName))
            {
                _microphoneDeviceName = recorder.MicrophoneDevice.IDString;
            }

            float startTime = Time.time;

            // Give the microphone some time to start and get to a valid position
            const float MIC_START_TIMEOUT = 5f; // 5 seconds timeout
            int micPos = 0;
            int lastMicPos = -1;
            int stuckCount = 0;
            
            // Checks once per frame for at most 5 s of game time.
            while (Time.time - startTime < MIC_START_TIMEOUT)
            {
                micPos = Microphone.GetPosition(_microphoneDeviceName);
                
                // Check if microphone position is stuck
                if (micPos == lastMicPos && micPos > 0)
                {
                    stuckCount++;
                    if (stuckCount > 10)
                    {
                        Debug.LogWarning("[FaceAnimator] Microphone appears to be stuck, attempting to restart...");
                        yield return StartCoroutine(RestartMicrophone());
                        yield break;
                    }
                }
                else
                {
                    stuckCount = 0;
                }

                // If microphone position has advanced from 0, we're good to start playing
                if (micPos > 0)
                {
                    break;
                }
                
                lastMicPos = micPos;
                yield return null;
            }

            if (micPos <= 0)
            {
                Debug.LogWarning("[FaceAnimator] Microphone position is not advancing. Cannot start audio analysis.");
                yield break;
            }

            // Sync audio source to current microphone position to minimize latency
            // while ensuring we're not playing from an uninitialized position
            _audioSource.timeSamples = micPos;
            _audioSource.Play();
            _microphoneInitialized = true;
            
            // Reinitialize phonemes with the correct sample rate
            InitializePhonemes();
            
            Debug.Log($"[FaceAnimator] Successfully initialized with Photon Voice MicWrapper. Mic: {_microphoneDeviceName}, playing from timeSamples: {_audioSource.timeSamples}");
        }

        /// <summary>
        /// Stops playback and clears _microphoneInitialized so LateUpdate stops analysing. After a
        /// 0.5 s pause it reruns InitializeLocalVoice, which reuses the same AudioSource.
        /// </summary>
        private IEnumerator RestartMicrophone()
        {
            Debug.Log("[FaceAnimator] Restarting microphone...");

            if (_audioSource != null)
            {
                _audioSource.Stop();
            }

            _microphoneInitialized = false;

            yield return new WaitForSeconds(0.5f);
            yield return StartCoroutine(InitializeLocalVoice());
        }

        /// <summary>
        /// The order matters: analysis sets new targets, smoothing then moves the animator values
        /// toward them, and clamping runs last. Unity runs LateUpdate after animation is evaluated,
        /// so clamping sees the weights written this frame.
        /// </summary>
        private void LateUpdate()
        {
            UpdateAudioAnalysis();
            ApplyAnimationValues();

            // Ensure blend shape weights are valid to prevent mesh deformation errors
            if (clampBlendShapes && faceRenderer != null)
            {
                ClampAllBlendShapes();
            }
        }

        private void ApplyAnimationValues()
        {
            if (networkAnimator == null || networkAnimator.animator == null)
            {
                return;
            }

            // Only the phonemes use this factor. The jaw uses jawResponseSpeed below.
            float lerpFactor = Time.deltaTime * responseSpeed;

            if (isOwned)
            {
                // Update phoneme animations
                for (int i = 0; i < phonemes.Length; i++)
                {
                    var phoneme = phonemes[i];
                    phoneme.currentValue = Mathf.Lerp(phoneme.currentValue, phoneme.targetValue, lerpFactor);
                    networkAnimator.animator.SetFloat(phoneme.parameterHash, phoneme.currentValue);
                }

                // Update jaw movement if enabled
                if (enableJawMovement)
                {
                    _jawCurrentValue = Mathf.Lerp(_jawCurrentValue, _jawTargetValue, Time.deltaTime * jawResponseSpeed);
                    networkAnimator.animator.SetFloat(_jawParameterHash, _jawCurrentValue);
                }
            }
        }

        private void UpdateAudioAnalysis()
        {
            if (_audioSource == null || !_microphoneInitialized)
            {
                return;
            }

            // Update audio position for owner
            if (isOwned && !string.IsNullOrEmpty(_microphoneDeviceName))
            {
                int micPos = Microphone.GetPosition(_microphoneDeviceName);
                if (micPos < 0)
                {
                    Debug.LogWarning("[FaceAnimator] Invalid microphone position detected, skipping audio analysis");
                    return;
                }
                
                // Snaps playback to the capture write head every frame. Without this the looping
                // clip would drift and the spectrum would describe older audio.
                _audioSource.timeSamples = micPos;
            }

            // Get spectrum data and process
            _audioSource.GetSpectrumData(_spectrumData, 0, FFTWindow.Blackman);
            ProcessPhonemes(_spectrumData);
            // Use cached VoiceDSP volume instead of a separate analyzer
            ProcessJawVolumeFromVoiceDSP();
        }

        /// <summary>
        /// For each band, the RMS and the peak are mixed 80/20, then scaled. Example: RMS 0.0002,
        /// peak 0.0006 gives Lerp = 0.0002 + 0.2 × 0.0004 = 0.00028. With multiplier 5000 that is
        /// 1.4, which clamps to 1; with multiplier 2000 it is 0.56.
        /// </summary>
        private void ProcessPhonemes(float[] spectrum)
        {
            foreach (var phoneme in phonemes)
            {
                int startIndex = phoneme.startIndex;
                int endIndex = phoneme.endIndex;

                // Validate indices to prevent array out of bounds access
                if (startIndex >= spectrum.Length || endIndex >= spectrum.Length || startIndex > endIndex)
                {
                    phoneme.bandValue = 0f;
                    phoneme.targetValue = 0f;
                    continue;
                }

                float maxSample = 0f;
                float sumSquared = 0f;

                // Calculate statistics for the frequency band
                for (int i = startIndex; i <= endIndex; i++)
                {
                    float sample = spectrum[i];
                    sumSquared += sample * sample;
                    maxSample = Mathf.Max(maxSample, sample);
                }

                int count = endIndex - startIndex + 1;
                float rmsValue = count > 0 ? Mathf.Sqrt(sumSquared / count) : 0f;

                // Combine RMS and peak values for better responsiveness
                float combinedValue = Mathf.Lerp(rmsValue, maxSample, 0.2f) * phoneme.multiplier;
                
                // Apply threshold
                if (combinedValue < phoneme.threshold)
                {
                    combinedValue = 0f;
                }

                phoneme.bandValue = Mathf.Clamp01(combinedValue);

                // Apply response curve if available
                if (phoneme.responseCurve != null && phoneme.responseCurve.length > 0)
                {
                    phoneme.targetValue = phoneme.responseCurve.Evaluate(phoneme.bandValue);
                }
                else
                {
                    phoneme.targetValue = phoneme.bandValue;
                }
            }
        }

        /// <summary>
        /// Example: Volume 0.3 with jawMultiplier 1 gives 0.3, which is above 0.01. The default
        /// linear curve keeps it, so the target is 0.3. Volume 0.005 falls below the threshold and
        /// gives 0.
        /// </summary>
        private void ProcessJawVolumeFromVoiceDSP()
        {
            if (_voiceDSP == null)
            {
                _jawVolumeValue = 0f;
                _jawTargetValue = 0f;
                return;
            }

            float volumeMagnitude = _voiceDSP.Volume * jawMultiplier;

            if (volumeMagnitude < jawThreshold)
            {
                volumeMagnitude = 0f;
            }

            _jawVolumeValue = Mathf.Clamp01(volumeMagnitude);

            // Apply response curve for more natural transitions
            if (jawResponseCurve != null && jawResponseCurve.length > 0)
            {
                _jawTargetValue = jawResponseCurve.Evaluate(_jawVolumeValue);
            }
            else
            {
                _jawTargetValue = _jawVolumeValue;
            }
        }

        /// <summary>
        /// Prevents mesh deformation by ensuring all blend shape weights are within their valid range.
        /// </summary>
        private void ClampAllBlendShapes()
        {
            // The shared mesh is used only for the blend shape count. Weights are read and written
            // per renderer, and Unity keeps them in the 0..100 range.
            Mesh mesh = faceRenderer.sharedMesh;
            if (mesh == null) return;

            for (int i = 0; i < mesh.blendShapeCount; i++)
            {
                float currentWeight = faceRenderer.GetBlendShapeWeight(i);
                // Weights already in range are left alone, so no write happens when nothing needs
                // changing.
                if (currentWeight > 100f || currentWeight < 0f)
                {
                    faceRenderer.SetBlendShapeWeight(i, Mathf.Clamp(currentWeight, 0f, 100f));
                }
            }
        }

        /// <summary>
        /// Runs when inspector values change. During play, a new spectrumSize gets a fresh buffer
        /// and remapped bands so GetSpectrumData and the band indices agree.
        /// </summary>
        protected override void OnValidate()
        {
            base.OnValidate();
            
            // Update arrays if spectrum size changes
            if (Application.isPlaying && _spectrumData != null && _spectrumData.Length != spectrumSize)
            {
                _spectrumData = new float[spectrumSize];
                InitializePhonemes();
            }
        }

        private IEnumerator BlinkingRoutine()
        {
            // A random first delay keeps many pawns from blinking at the same moment.
            yield return new WaitForSeconds(UnityEngine.Random.Range(0f, minBlinkInterval));
            
            while (true)
            {
                float waitTime = UnityEngine.Random.Range(minBlinkInterval, maxBlinkInterval);
                yield return new WaitForSeconds(waitTime);

                // Disabled blinking still keeps the loop waiting, so turning it back on takes
                // effect at the next interval.
                if (!enableBlinking || networkAnimator == null || networkAnimator.animator == null) 
                    continue;

                // Sent through NetworkAnimator rather than the Animator directly, so other clients
                // see the blink.
                networkAnimator.SetTrigger(_blinkTriggerHash);

                // With the default 0.2, about one blink in five is doubled, and the second comes
                // 0.12 s after the first.
                if (UnityEngine.Random.value < doubleBlinkChance)
                {
                    yield return new WaitForSeconds(doubleBlinkGap);
                    networkAnimator.SetTrigger(_blinkTriggerHash);
                }
            }
        }

        /// <summary>
        /// Handle application focus changes to ensure voice analysis restarts properly
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
            // Both focus and unpause lead to the same deferred handler.
            if (hasFocus && isOwned)
            {
                // Defer initialization to next frame to ensure proper state
                StartCoroutine(HandleApplicationFocusGained());
            }
        }

        /// <summary>
        /// Handle application pause/resume to restart voice analysis
        /// </summary>
        private void OnApplicationPause(bool pauseStatus)
        {
            if (!pauseStatus && isOwned)
            {
                // Defer initialization to next frame
                StartCoroutine(HandleApplicationFocusGained());
            }
        }

        /// <summary>
        /// Handle application focus gained with proper timing
        /// </summary>
        private IEnumerator HandleApplicationFocusGained()
        {
            // Microphone setup only reruns when it is not already running. Blinking is always
            // restarted, and the old loop is stopped first so two loops never fire together.
            yield return null; // Wait one frame for proper state

            if (isOwned && !_microphoneInitialized)
            {
                yield return StartCoroutine(InitializeLocalVoice());
            }

            // Restart blinking coroutine
            if (isOwned && enableBlinking)
            {
                if (_blinkingCoroutine != null)
                {
                    StopCoroutine(_blinkingCoroutine);
                }
                _blinkingCoroutine = StartCoroutine(BlinkingRoutine());
            }
        }

        /// <summary>
        /// Handle changes to the Photon microphone device from the central VoiceManager.
        /// </summary>
        private void OnMicrophoneDeviceChanged(string deviceName)
        {
            if (!isOwned || string.IsNullOrEmpty(deviceName))
            {
                return;
            }

            Debug.Log($"[FaceAnimator] Microphone device changed to: {deviceName}");
            _microphoneDeviceName = deviceName;
            // Restart microphone with new device to ensure proper audio analysis
            StartCoroutine(RestartMicrophone());
        }
    }
}
