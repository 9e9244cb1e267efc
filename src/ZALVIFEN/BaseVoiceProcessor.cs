/*
 * Lets subclasses pass each captured float frame to OnFrameCaptured subscribers through
 * FrameCaptured.
 */
using System;
using UnityEngine;

namespace ZALVIFEN
{
    public class BaseVoiceProcessor : MonoBehaviour
    {
        public event Action<float[]> OnFrameCaptured;

        protected void FrameCaptured(float[] frame)
        {
            OnFrameCaptured?.Invoke(frame);
        }
    }
}
