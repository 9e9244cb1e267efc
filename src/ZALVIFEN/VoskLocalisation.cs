/*
 * Asset describing one speech-recognition language through inspector-set values exposed by
 * read-only getters. Nothing here loads the model or reads the command file; it only names them
 * for whatever does.
 */
using UnityEngine;

namespace ZALVIFEN
{
    // A speech-recognition language: the Vosk model to load and the command table (StreamingAssets/Vosk/Localisation) for it.
    [CreateAssetMenu(menuName = "YAP/Vosk Localisation", fileName = "VoskLocalisation")]
    public class VoskLocalisation : ScriptableObject
    {
        [SerializeField] private string displayName = "English";
        [SerializeField] private SystemLanguage language = SystemLanguage.English;
        [SerializeField] private string cultureCode = "en-US";
        /// <summary>
        /// A folder name, not a full path; resolving it is left to the caller.
        /// </summary>
        [SerializeField] private string modelPath = "vosk-model-small-en-us";
        [SerializeField] private string filename;
        [SerializeField] private bool isOptional;

        public string Name => displayName;
        public SystemLanguage Language => language;
        public string CultureCode => cultureCode;
        public string ModelPath => modelPath;
        public string Filename => filename;
        public bool IsOptional => isOptional;
    }
}
