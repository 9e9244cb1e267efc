namespace ZALVIFEN
{
    /// <summary>
    /// Reverb settings of a room type, blended into the mixer's reverb parameters.
    /// </summary>
    [System.Serializable]
    public class RoomReverbConfig
    {
        /// <summary>
        /// DryLevel and RoomLF have no initializer, so new configs start them at zero, while the
        /// others get the values below.
        /// </summary>
        public float DryLevel;
        public float Room = -1000f;
        public float RoomHF = -100f;
        public float DecayTime = 1.49f;
        public float DecayHFRatio = 0.83f;
        public float Reflections = -2602f;
        public float ReflectDelay = 0.007f;
        public float Reverb = 200f;
        public float ReverbDelay = 0.011f;
        public float Diffusion = 100f;
        public float Density = 100f;
        public float HFReference = 5000f;
        public float RoomLF;
        public float LFReference = 250f;
    }
}
