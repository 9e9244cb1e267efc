/*
 * Writes the application version, prefixed with "v", into the text once in Awake.
 */
using TMPro;
using UnityEngine;

namespace ZALVIFEN
{
    public class UIVersion : MonoBehaviour
    {
        [SerializeField] private TMP_Text _text;
        
        private void Awake() {
            _text.text = "v" + Application.version;
        }
    }
}
