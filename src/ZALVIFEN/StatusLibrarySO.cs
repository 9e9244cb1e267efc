/*
 * Asset, creatable from the asset menu, that holds an array of status assets along with several
 * path constants.
 */
using UnityEngine;

namespace ZALVIFEN
{
    [CreateAssetMenu(fileName = "StatusLibrary", menuName = "ZALVIFEN/Status/StatusLibrary")]
    public class StatusLibrarySO : ScriptableObject
    {
        private const string PROJECT_PATH = "Assets/Prototype/Scripts/Pawn/Status/";
        private const string LOCAL_LIBRARY_PATH = "Library/StatusLibrary.asset";
        private const string LOCAL_STATUS_PATH = "Status/";
        private const  string IGNORE_PREFIX = "_";

        /// <summary>
        /// The field name describes lookup by id, but no indexing code appears with it.
        /// </summary>
        [SerializeField]
        public StatusSO[] statusSoById;
    }
}
