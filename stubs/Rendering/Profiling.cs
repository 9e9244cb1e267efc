// Stand-in for the render pipeline's ProfilingSampler and ProfilingScope (UnityEngine.Rendering): they count samples, there is no GPU profiler.
using System;

namespace UnityEngine.Rendering
{
    public class ProfilingSampler
    {
        public ProfilingSampler(string name)
        {
            this.name = name;
        }

        public string name { get; }

        internal int sampleCount { get; private set; }

        internal void Begin()
        {
            sampleCount++;
        }
    }

    public struct ProfilingScope : IDisposable
    {
        public ProfilingScope(BaseCommandBuffer cmd, ProfilingSampler sampler)
        {
            sampler?.Begin();
        }

        public void Dispose()
        {
        }
    }
}
