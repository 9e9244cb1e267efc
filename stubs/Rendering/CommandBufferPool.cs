// Stand-in for the render pipeline's CommandBufferPool (UnityEngine.Rendering).
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public static class CommandBufferPool
    {
        private static readonly Stack<CommandBuffer> s_Free = new Stack<CommandBuffer>();

        public static CommandBuffer Get()
        {
            return Get(string.Empty);
        }

        public static CommandBuffer Get(string name)
        {
            CommandBuffer buffer = s_Free.Count > 0 ? s_Free.Pop() : new CommandBuffer();
            buffer.name = name;
            return buffer;
        }

        public static void Release(CommandBuffer buffer)
        {
            buffer.Clear();
            s_Free.Push(buffer);
        }
    }
}
