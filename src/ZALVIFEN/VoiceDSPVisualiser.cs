/*
 * Draws the VoiceDSP downsampled history into a one-pixel-high float texture sized to the width of
 * a UI image, for a shader on that image. Every frame, each pixel takes the peak level and mean
 * frequency of the bins it covers. Level goes to red and frequency, mapped over 50 to 1000 Hz,
 * goes to blue, while a smoothed overall peak is passed as a separate material float. Awake gives
 * the image its own material copy, so these properties are set per instance.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ZALVIFEN
{
    public class VoiceDSPVisualiser : MonoBehaviour
    {
        private static readonly int PROPERTY_BUFFER_TEXTURE = Shader.PropertyToID("_buffer_texture");
        private static readonly int PROPERTY_BUFFER_MAX = Shader.PropertyToID("_buffer_max");

        [SerializeField] private VoiceDSP _dsp;
        [SerializeField] private Image _image;

        private float[] _pixelVolumeBuffer;
        private float[] _pixelFrequencyBuffer;
        private int _lastWidth;

        private float _bufferMax;

        private Texture2D _texture;
        private Material _material;

        private void Awake()
        {
            _material = new Material(_image.material);
            _image.material = _material;
        }

        private void Start()
        {
            if (_dsp == null)
                _dsp = FindFirstObjectByType<VoiceDSP>();
        }

        private void Update()
        {
            // Width in pixels, at least 1; any change in width rebuilds the pixel arrays and the
            // texture.
            int width = Mathf.Max(1, Mathf.RoundToInt(_image.rectTransform.rect.width));

            if (_pixelVolumeBuffer == null || width != _lastWidth)
            {
                _pixelVolumeBuffer = new float[width];
                _pixelFrequencyBuffer = new float[width];

                // The float format keeps volume and frequency values unclamped, and point
                // filtering keeps each column's value separate.
                _texture = new Texture2D(width, 1, TextureFormat.RGBAFloat, false)
                {
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Point
                };
                _material.SetTexture(PROPERTY_BUFFER_TEXTURE, _texture);

                _lastWidth = width;
            }

            var dspVolBuffer = _dsp.DownsampledVolumeBuffer;
            var dspFreqBuffer = _dsp.DownsampledFrequencyBuffer;
            // With 300 bins and 150 pixels, each pixel covers 2 bins. With 600 pixels the ratio is
            // 0.5, and pixel 3 reads only bin 1 (floor of 1.5 to ceil of 2).
            float binsPerPixel = (float)dspVolBuffer.Count / _pixelVolumeBuffer.Length;

            float bufferMax = 0f;

            for (int x = 0; x < _pixelVolumeBuffer.Length; x++)
            {
                int start = Mathf.FloorToInt(x * binsPerPixel);
                int end = Mathf.Min(dspVolBuffer.Count, Mathf.CeilToInt((x + 1) * binsPerPixel));

                float maxVol = 0f;
                float sumFreq = 0f;
                int count = 0;

                for (int i = start; i < end; i++)
                {
                    float v = Mathf.Abs(dspVolBuffer[i]);
                    if (v > maxVol) maxVol = v;
                    sumFreq += dspFreqBuffer[i];
                    count++;
                }

                _pixelVolumeBuffer[x] = maxVol;
                bufferMax = Mathf.Max(maxVol, bufferMax);

                _pixelFrequencyBuffer[x] = count > 0 ? sumFreq / count : 0f;
            }

            // Moves 10% of the way toward the new peak each frame, so the scale changes gradually
            // rather than jumping.
            _bufferMax = Mathf.Lerp(_bufferMax, bufferMax, 0.1f);
            _material.SetFloat(PROPERTY_BUFFER_MAX, _bufferMax);

            // Writes go straight into the texture's pixel data, and Apply below uploads them to
            // the GPU.
            var pixels = _texture.GetPixelData<Color>(0);

            // Normalize frequency between 50Hz-1000Hz for color mapping
            for (int x = 0; x < _pixelVolumeBuffer.Length; x++)
            {
                // 50 Hz maps to 0, 1000 Hz to 1 and 525 Hz to 0.5; bins with no pitch (0 Hz) clamp
                // to 0.
                float normalizedFreq = Mathf.Clamp01((_pixelFrequencyBuffer[x] - 50f) / 950f);
                pixels[x] = new Color(_pixelVolumeBuffer[x], 0f, normalizedFreq, 1f);
            }

            _texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        }
    }
}
