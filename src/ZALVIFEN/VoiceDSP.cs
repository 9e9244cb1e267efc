/*
 * Turns captured audio frames into rolling histories of sample level and estimated pitch. Each
 * frame from the processor is low-pass filtered and decimated from 16 kHz to 4 kHz, and an
 * autocorrelation pitch estimate is taken from the result. Every sample is then written to the raw
 * ring buffers, while 160-sample bins feed downsampled ring buffers at 100 bins per second that
 * hold peak level and pitch. After each frame, all four rings are copied into linear arrays,
 * oldest first, which the public read-only properties expose. Start both allocates the rings and
 * subscribes to the processor, so no frame is handled before the buffers exist.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZALVIFEN
{
    public class VoiceDSP : MonoBehaviour
    {
        [SerializeField] private BaseVoiceProcessor _processor;
        /// <summary>
        /// Seconds of history kept; with 3, the raw rings hold 48000 samples and the downsampled
        /// rings hold 300 bins.
        /// </summary>
        [SerializeField] private int _duration = 3;

        private float[] _rawVolumeBuffer;
        private float[] _rawFrequencyBuffer;
        private float[] _downsampledVolumeBuffer;
        private float[] _downsampledFrequencyBuffer;

        private float[] _linearRawVolumeBuffer;
        private float[] _linearRawFrequencyBuffer;
        private float[] _linearDownsampledVolumeBuffer;
        private float[] _linearDownsampledFrequencyBuffer;

        /// <summary>
        /// Each write index points at the next slot to fill, which is also the oldest entry once
        /// the ring has wrapped.
        /// </summary>
        private int _rawWriteIndex;
        private int _downsampledWriteIndex;

        private const int SAMPLE_RATE = 16000;
        private const int DECIM_FACTOR = 4;
        /// <summary>
        /// Equals SAMPLE_RATE / DECIM_FACTOR and is used to turn autocorrelation lags into Hz.
        /// </summary>
        private const int DECIM_SAMPLE_RATE = 4000;
        private const int DOWNSAMPLE_RATE = 100;

        /// <summary>
        /// Running state of the current bin, kept across frames so one bin can span two frames.
        /// </summary>
        private int _samplesPerBin;
        private float _binMaxVolume;
        private float _binSumFrequency;
        private int _binSampleCount;

        /// <summary>
        /// Scratch arrays grown on demand by EnsureCapacity and reused, so they can be longer than
        /// the data they hold; callers pass explicit counts instead of relying on Length.
        /// </summary>
        private float[] _decimWork;
        private float[] _decimatedFrame;
        private float[] _autoCorrelationBuffer;

        public int SampleRate => SAMPLE_RATE;
        public int DownsampleRate => DOWNSAMPLE_RATE;
        public int Duration => _duration;

        public IReadOnlyList<float> RawVolumeBuffer => _linearRawVolumeBuffer;
        public IReadOnlyList<float> RawFrequencyBuffer => _linearRawFrequencyBuffer;
        public IReadOnlyList<float> DownsampledVolumeBuffer => _linearDownsampledVolumeBuffer;
        public IReadOnlyList<float> DownsampledFrequencyBuffer => _linearDownsampledFrequencyBuffer;

        private void Start()
        {
            _processor.OnFrameCaptured += OnFrameCaptured;

            int rawLength = SAMPLE_RATE * _duration;
            int downsampledLength = DOWNSAMPLE_RATE * _duration;

            _rawVolumeBuffer = new float[rawLength];
            _rawFrequencyBuffer = new float[rawLength];
            _downsampledVolumeBuffer = new float[downsampledLength];
            _downsampledFrequencyBuffer = new float[downsampledLength];

            _linearRawVolumeBuffer = new float[rawLength];
            _linearRawFrequencyBuffer = new float[rawLength];
            _linearDownsampledVolumeBuffer = new float[downsampledLength];
            _linearDownsampledFrequencyBuffer = new float[downsampledLength];

            // 16000 / 100 = 160 raw samples per downsampled bin.
            _samplesPerBin = SAMPLE_RATE / DOWNSAMPLE_RATE;
        }

        private void OnFrameCaptured(float[] frame)
        {
            EnsureCapacity(ref _decimWork, frame.Length);
            // Rounds up: a 1023-sample frame yields 256 decimated samples, matching the i += 4
            // loop in Decimate4.
            EnsureCapacity(ref _decimatedFrame, (frame.Length + DECIM_FACTOR - 1) / DECIM_FACTOR);

            int decimatedCount = Decimate4(frame, frame.Length, _decimWork, _decimatedFrame);

            // One pitch value per frame, and every sample of that frame is tagged with it.
            float instantaneousFrequency = EstimateFundamentalFrequency(_decimatedFrame, decimatedCount, DECIM_SAMPLE_RATE);

            for (int i = 0; i < frame.Length; i++)
            {
                _rawVolumeBuffer[_rawWriteIndex] = frame[i];
                _rawFrequencyBuffer[_rawWriteIndex] = instantaneousFrequency;
                _rawWriteIndex = (_rawWriteIndex + 1) % _rawVolumeBuffer.Length;

                // Each bin stores the peak absolute sample level, and its frequency is the
                // estimate from the frame in which the bin closes.
                _binMaxVolume = Mathf.Max(_binMaxVolume, Mathf.Abs(frame[i]));
                _binSumFrequency += instantaneousFrequency;
                _binSampleCount++;

                if (_binSampleCount >= _samplesPerBin)
                {
                    _downsampledVolumeBuffer[_downsampledWriteIndex] = _binMaxVolume;
                    _downsampledFrequencyBuffer[_downsampledWriteIndex] = instantaneousFrequency;
                    _downsampledWriteIndex = (_downsampledWriteIndex + 1) % _downsampledVolumeBuffer.Length;

                    _binMaxVolume = 0f;
                    _binSumFrequency = 0f;
                    _binSampleCount = 0;
                }
            }

            // Linearised after every frame so readers see the oldest data first and the newest at
            // the end.
            LinearizeBuffer(_rawVolumeBuffer, _rawWriteIndex, _linearRawVolumeBuffer);
            LinearizeBuffer(_rawFrequencyBuffer, _rawWriteIndex, _linearRawFrequencyBuffer);
            LinearizeBuffer(_downsampledVolumeBuffer, _downsampledWriteIndex, _linearDownsampledVolumeBuffer);
            LinearizeBuffer(_downsampledFrequencyBuffer, _downsampledWriteIndex, _linearDownsampledFrequencyBuffer);
        }

        private float EstimateFundamentalFrequency(float[] samples, int length, int sampleRate)
        {
            // Frames shorter than 8 decimated samples give no estimate, reported as 0.
            if (length < 8)
                return 0f;

            // ACF result length: typically half for lag range coverage
            int acfLength = length / 2;
            EnsureCapacity(ref _autoCorrelationBuffer, acfLength);

            // Applies a Hann window in place, tapering both ends to zero; this changes
            // _decimatedFrame itself.
            float w = 2f * Mathf.PI / (length - 1);
            for (int i = 0; i < length; i++)
                samples[i] *= 0.5f * (1f - Mathf.Cos(w * i));

            // Compute autocorrelation for lags 0..acfLength-1
            for (int lag = 0; lag < acfLength; lag++)
            {
                float sum = 0f;
                int overlap = length - lag;
                int idxA = 0;
                int idxB = lag;
                for (int i = 0; i < overlap; i++)
                {
                    sum += samples[idxA] * samples[idxB];
                    idxA++;
                    idxB++;
                }
                _autoCorrelationBuffer[lag] = sum;
            }

            // Pick the highest local maximum of the autocorrelation
            int bestIndex = -1;
            float bestValue = 0f;

            // Lag 0 is skipped and only strict local maxima above 0 are considered, so a frame
            // whose correlation only falls returns 0.
            for (int lag = 1; lag < acfLength - 1; lag++)
            {
                float prev = _autoCorrelationBuffer[lag - 1];
                float cur = _autoCorrelationBuffer[lag];
                float next = _autoCorrelationBuffer[lag + 1];

                if (cur > prev && cur > next && cur > bestValue)
                {
                    bestValue = cur;
                    bestIndex = lag;
                }
            }

            if (bestIndex <= 0)
                return 0f;

            // Convert lag → frequency
            return (float)sampleRate / bestIndex;
        }

        /// <summary>
        /// Symmetric 7-tap low-pass kernel applied before every fourth sample is kept.
        /// </summary>
        private static readonly float[] _lpf4 = { 0.045f, 0.105f, 0.200f, 0.300f, 0.200f, 0.105f, 0.045f };

        private static int Decimate4(float[] input, int inCount, float[] firWork, float[] output)
        {
            int taps = _lpf4.Length;
            int halfTaps = taps / 2;

            // Full FIR pass
            for (int i = 0; i < inCount; i++)
            {
                float sum = 0f;
                // The window is centred on sample i, and taps falling outside the frame read 0, so
                // the edges are treated as zero-padded.
                int baseIndex = i - halfTaps;
                for (int k = 0; k < taps; k++)
                {
                    int j = baseIndex + k;
                    float v = (j >= 0 && j < inCount) ? input[j] : 0f;
                    sum += v * _lpf4[k];
                }
                firWork[i] = sum;
            }

            // Decimate by taking every 4th sample
            int outCount = 0;
            for (int i = 0; i < inCount; i += DECIM_FACTOR)
                output[outCount++] = firWork[i];

            return outCount;
        }

        private static void EnsureCapacity(ref float[] array, int needed)
        {
            // Reallocates only when the array is too small, and the old contents are not copied
            // across.
            if (array == null || array.Length < needed)
                array = new float[needed];
        }

        private static void LinearizeBuffer(float[] ringBuffer, int writeIndex, float[] linearBuffer)
        {
            int length = ringBuffer.Length;
            if (length == 0) return;

            // With writeIndex 0 the ring is already in order.
            if (writeIndex == 0)
            {
                Array.Copy(ringBuffer, 0, linearBuffer, 0, length);
                return;
            }

            // With length 300 and writeIndex 100, slots 100..299 go to 0..199, then slots 0..99 go
            // to 200..299.
            int firstPart = length - writeIndex;
            Array.Copy(ringBuffer, writeIndex, linearBuffer, 0, firstPart);
            Array.Copy(ringBuffer, 0, linearBuffer, firstPart, writeIndex);
        }
    }
}
