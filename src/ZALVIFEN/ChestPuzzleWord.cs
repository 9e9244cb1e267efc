/*
 * Serializable pair of strings, so a puzzle word's shown text can differ from its spoken form.
 */
using UnityEngine;

namespace ZALVIFEN
{
    [System.Serializable]
    public class ChestPuzzleWord
    {
        [Tooltip("The word displayed in the UI")]
        public string displayWord;
        
        [Tooltip("The word that must be spoken (voice recognition)")]
        public string voiceWord;
    }
}
