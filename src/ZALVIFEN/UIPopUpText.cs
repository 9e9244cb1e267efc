/*
 * Each frame, moves its object up by riseSpeed per second and lowers the text's alpha linearly
 * with age. It destroys the object once the age reaches the lifetime.
 */
using TMPro;
using UnityEngine;

namespace ZALVIFEN
{
    // Moves one pop-up text upwards while fading it, then removes it.
    public class UIPopUpText : MonoBehaviour
    {
        private TMP_Text _text;
        private float _lifetime;
        private float _riseSpeed;
        private float _age;

        public void Begin(TMP_Text text, float lifetime, float riseSpeed)
        {
            _text = text;
            // The lower limit of 0.01 keeps the alpha division in Update away from zero.
            _lifetime = Mathf.Max(0.01f, lifetime);
            _riseSpeed = riseSpeed;
            _age = 0f;
        }

        private void Update()
        {
            _age += Time.deltaTime;
            transform.position += Vector3.up * (_riseSpeed * Time.deltaTime);

            if (_text != null)
            {
                // With a lifetime of 1.5, the alpha is 0.5 at an age of 0.75 and 0 at 1.5.
                _text.alpha = 1f - Mathf.Clamp01(_age / _lifetime);
            }

            if (_age >= _lifetime)
            {
                Destroy(gameObject);
            }
        }
    }
}
