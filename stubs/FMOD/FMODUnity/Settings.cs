// Stand-in for FMOD for Unity's Settings asset (FMODUnity): the banks loaded when FMOD starts.
using System.Collections.Generic;
using UnityEngine;

namespace FMODUnity
{
    public class Settings : ScriptableObject
    {
        private static Settings _instance;

        public List<string> MasterBanks = new List<string> { "Master" };
        public List<string> Banks = new List<string>();

        public static Settings Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Settings();
                }
                return _instance;
            }
        }
    }
}
