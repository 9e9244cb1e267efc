// Stand-in for OccaSoftware's Auto Exposure volume override (OccaSoftware.AutoExposure.Runtime): keeps its settings; renders nothing.
using System;
using UnityEngine.Rendering;

namespace OccaSoftware.AutoExposure.Runtime
{
    [Serializable]
    public sealed class AutoExposureOverride : VolumeComponent
    {
        public FloatParameter evCompensation = new FloatParameter(0f);
    }
}
