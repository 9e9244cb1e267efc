// Stand-in for Unity's Graphics, GPU buffers and compute (UnityEngine, UnityEngine.Rendering): GraphicsBuffer keeps its data on the CPU,
// ComputeShader keeps its kernels and bindings and runs nothing, AsyncGPUReadback reads back what the buffer holds.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine
{
    public static class Graphics
    {
        /// <summary>
        /// Empty body: the buffer's commands are never run, while Unity executes them at once.
        /// </summary>
        public static void ExecuteCommandBuffer(UnityEngine.Rendering.CommandBuffer buffer)
        {
        }

        /// <summary>
        /// Empty body: nothing is drawn, while Unity renders the given instances.
        /// </summary>
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties)
        {
        }
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags]
        public enum Target
        {
            Vertex = 1,
            Index = 2,
            CopySource = 4,
            CopyDestination = 8,
            Structured = 16,
            Raw = 32,
            Append = 64,
            Counter = 128,
            IndirectArguments = 256,
            Constant = 512
        }

        private Array _data;
        private bool _released;

        /// <summary>
        /// No argument check is made here: a zero or negative count, or a stride that is not a
        /// positive multiple of 4, is stored as given, whereas Unity throws an ArgumentException.
        /// </summary>
        public GraphicsBuffer(Target target, int count, int stride)
        {
            this.target = target;
            this.count = count;
            this.stride = stride;
        }

        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public string name { get; set; }
        internal uint Counter { get; private set; }

        internal Array Data => _data;

        public bool IsValid() => !_released;

        public void Release() => _released = true;

        public void Dispose() => _released = true;

        private void Ensure(Type element)
        {
            // Storage is a typed array, not raw bytes as in Unity. Writing data of another element
            // type drops everything held before, where Unity keeps the bytes and overwrites only
            // the range written.
            if (_data == null || _data.GetType().GetElementType() != element)
            {
                _data = Array.CreateInstance(element, count);
            }
        }

        public void SetData(Array data)
        {
            Ensure(data.GetType().GetElementType());
            Array.Copy(data, _data, Math.Min(data.Length, count));
        }

        public void SetData(Array data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count)
        {
            Ensure(data.GetType().GetElementType());
            Array.Copy(data, managedBufferStartIndex, _data, graphicsBufferStartIndex, Math.Min(count, this.count - graphicsBufferStartIndex));
        }

        public void SetData<T>(List<T> data) where T : struct => SetData(data.ToArray());

        public void SetData<T>(List<T> data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct => SetData(data.ToArray(), managedBufferStartIndex, graphicsBufferStartIndex, count);

        public void SetData<T>(NativeArray<T> data) where T : struct => SetData(data.ToArray());

        public void SetData<T>(NativeArray<T> data, int nativeBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct => SetData(data.ToArray(), nativeBufferStartIndex, graphicsBufferStartIndex, count);

        public void GetData(Array data)
        {
            // If the element types differ, data is left untouched here. Unity copies the stored
            // bytes and reinterprets them in the target type.
            if (_data != null && _data.GetType().GetElementType() == data.GetType().GetElementType())
            {
                Array.Copy(_data, data, Math.Min(data.Length, _data.Length));
            }
        }

        public void SetCounterValue(uint counterValue) => Counter = counterValue;

        /// <summary>
        /// Counter only ever holds what SetCounterValue gave. No kernel runs to append, so it never
        /// grows as Unity's GPU counter does.
        /// </summary>
        public static void CopyCount(GraphicsBuffer src, GraphicsBuffer dst, int dstOffsetBytes)
        {
            int index = dst.stride > 0 ? dstOffsetBytes / dst.stride : 0;
            var counter = new uint[Math.Max(dst.count, index + 1)];
            if (dst._data is uint[] existing)
            {
                Array.Copy(existing, counter, Math.Min(existing.Length, counter.Length));
            }
            counter[index] = src.Counter;
            dst.SetData(counter, 0, 0, dst.count);
        }
    }

    public sealed class ComputeShader : Object
    {
        private readonly List<string> _kernels = new List<string>();
        private readonly Dictionary<(int, int), object> _bindings = new Dictionary<(int, int), object>();
        private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        /// <summary>
        /// An unknown name is added as a new kernel here and gets the next index. Unity throws an
        /// ArgumentException when the shader has no such kernel.
        /// </summary>
        public int FindKernel(string name)
        {
            int index = _kernels.IndexOf(name);
            if (index < 0)
            {
                _kernels.Add(name);
                index = _kernels.Count - 1;
            }
            return index;
        }

        /// <summary>
        /// Fixed value: every name counts as a kernel. Unity answers from the compiled shader.
        /// </summary>
        public bool HasKernel(string name) => true;

        public void GetKernelThreadGroupSizes(int kernelIndex, out uint x, out uint y, out uint z)
        {
            // Fixed sizes of 64, 1, 1 for every kernel, where Unity reports the kernel's own
            // numthreads.
            x = 64;
            y = 1;
            z = 1;
        }

        public void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer) => _bindings[(kernelIndex, Shader.PropertyToID(name))] = buffer;
        public void SetBuffer(int kernelIndex, int nameID, GraphicsBuffer buffer) => _bindings[(kernelIndex, nameID)] = buffer;
        public void SetTexture(int kernelIndex, string name, Texture texture) => _bindings[(kernelIndex, Shader.PropertyToID(name))] = texture;
        public void SetTexture(int kernelIndex, int nameID, Texture texture) => _bindings[(kernelIndex, nameID)] = texture;
        public void SetInt(string name, int val) => _values[Shader.PropertyToID(name)] = val;
        public void SetInt(int nameID, int val) => _values[nameID] = val;
        public void SetFloat(string name, float val) => _values[Shader.PropertyToID(name)] = val;
        public void SetFloat(int nameID, float val) => _values[nameID] = val;
        public void SetBool(string name, bool val) => _values[Shader.PropertyToID(name)] = val;
        public void SetVector(string name, Vector4 val) => _values[Shader.PropertyToID(name)] = val;
        public void SetVector(int nameID, Vector4 val) => _values[nameID] = val;
        public void SetMatrix(string name, Matrix4x4 val) => _values[Shader.PropertyToID(name)] = val;
        public void SetMatrix(int nameID, Matrix4x4 val) => _values[nameID] = val;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        /// <summary>
        /// Empty body: no kernel runs, so bound buffers keep only what SetData wrote.
        /// </summary>
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
        }
    }
}

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        private readonly Array _data;
        private readonly int _frame;
        private bool _forced;

        internal AsyncGPUReadbackRequest(Array data)
        {
            _data = data;
            _frame = Time.frameCount;
            _forced = false;
        }

        public bool done => _forced || Time.frameCount > _frame;
        public bool hasError => _data == null;
        public int layerCount => 1;
        public int depth => 1;
        public int width => _data?.Length ?? 0;
        public int height => 1;

        public void WaitForCompletion() => _forced = true;

        /// <summary>
        /// Apart from the same element type, only primitive-to-primitive byte reinterpretation is
        /// done here. Any other type gives an empty array, while Unity reinterprets the bytes for
        /// any struct.
        /// </summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (_data is T[] same)
            {
                return new NativeArray<T>(same, Allocator.Temp);
            }
            if (_data != null && _data.GetType().GetElementType().IsPrimitive && typeof(T).IsPrimitive)
            {
                int bytes = Buffer.ByteLength(_data);
                var converted = new T[bytes / System.Runtime.InteropServices.Marshal.SizeOf<T>()];
                Buffer.BlockCopy(_data, 0, converted, 0, Buffer.ByteLength(converted));
                return new NativeArray<T>(converted, Allocator.Temp);
            }
            return new NativeArray<T>(0, Allocator.Temp);
        }

        public void Update()
        {
        }

        internal Array Data => _data;
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src)
        {
            Array copy = null;
            if (src != null && src.IsValid())
            {
                copy = src.Data != null ? (Array)src.Data.Clone() : new uint[src.count];
            }
            return new AsyncGPUReadbackRequest(copy);
        }

        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback)
        {
            AsyncGPUReadbackRequest request = Request(src);
            // The callback runs at once, inside Request, while done is still false. Unity calls it
            // later, when the readback completes.
            callback?.Invoke(request);
            return request;
        }
    }
}
