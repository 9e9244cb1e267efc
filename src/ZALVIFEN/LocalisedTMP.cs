/*
 * Registers itself with the LocalisationManager on Awake and redraws its label whenever it
 * receives a translator or a new key.
 */
using TMPro;
using UnityEngine;

namespace ZALVIFEN
{
    // Shows the current language's text for a key on this object's TextMeshPro label.
    public class LocalisedTMP : MonoBehaviour, ILocalised
    {
        [SerializeField] private TMP_Text text;
        [SerializeField] private string key;

        private Translator _translator;

        private void Awake()
        {
            if (text == null)
            {
                text = GetComponent<TMP_Text>();
            }

            // Registration only happens when a manager is found. Register localises the object at
            // once if a translator already exists.
            if (Service.Get(out LocalisationManager localisationManager))
            {
                localisationManager.Register(this);
            }
        }

        public void SetKey(string newKey)
        {
            key = newKey;
            Refresh();
        }

        public void Localise(Translator translator)
        {
            _translator = translator;
            Refresh();
        }

        private void Refresh()
        {
            // Until the first Localise, SetKey only stores the key; the label updates when a
            // translator arrives.
            if (text == null || _translator == null)
            {
                return;
            }

            text.text = _translator.Translate(key, this);
        }
    }
}
