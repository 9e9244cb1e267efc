// Stand-in for Unity's CommandBuffer and the render graph's RasterCommandBuffer and ComputeCommandBuffer (UnityEngine.Rendering).
// Commands are accepted and counted; nothing is drawn or dispatched.
namespace UnityEngine.Rendering
{
    public abstract class BaseCommandBuffer
    {
        public string name { get; set; }

        internal int commandCount { get; private set; }

        internal void Record()
        {
            commandCount++;
        }

        internal void ClearRecorded()
        {
            commandCount = 0;
        }

        /// <summary>
        /// The value is dropped, so it never becomes a global shader property the way it does in
        /// Unity once the buffer runs.
        /// </summary>
        public void SetGlobalTexture(int nameID, RenderTargetIdentifier value)
        {
            Record();
        }

        public void SetGlobalInt(int nameID, int value)
        {
            Record();
        }

        public void SetGlobalFloat(int nameID, float value)
        {
            Record();
        }

        public void SetGlobalVector(int nameID, Vector4 value)
        {
            Record();
        }

        public void SetGlobalBuffer(int nameID, GraphicsBuffer value)
        {
            Record();
        }
    }

    public class RasterCommandBuffer : BaseCommandBuffer
    {
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            Record();
        }
    }

    public class ComputeCommandBuffer : BaseCommandBuffer
    {
        public void SetComputeIntParam(ComputeShader computeShader, int nameID, int val)
        {
            Record();
        }

        public void SetComputeFloatParam(ComputeShader computeShader, int nameID, float val)
        {
            Record();
        }

        public void SetComputeVectorParam(ComputeShader computeShader, int nameID, Vector4 val)
        {
            Record();
        }

        public void SetComputeMatrixParam(ComputeShader computeShader, int nameID, Matrix4x4 val)
        {
            Record();
        }

        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, GraphicsBuffer buffer)
        {
            Record();
        }

        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt)
        {
            Record();
        }

        public void SetBufferCounterValue(GraphicsBuffer buffer, uint counterValue)
        {
            Record();
        }

        public void CopyCounterValue(GraphicsBuffer src, GraphicsBuffer dst, uint dstOffsetBytes)
        {
            Record();
        }

        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            Record();
        }
    }

    public class CommandBuffer : BaseCommandBuffer
    {
        public void Clear()
        {
            ClearRecorded();
        }

        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth)
        {
            Record();
        }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f)
        {
            Record();
        }

        public void SetViewMatrix(Matrix4x4 view)
        {
            Record();
        }

        public void SetProjectionMatrix(Matrix4x4 proj)
        {
            Record();
        }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass, MaterialPropertyBlock properties)
        {
            Record();
        }

        public void SetComputeVectorParam(ComputeShader computeShader, string name, Vector4 val)
        {
            Record();
        }

        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, string name, RenderTargetIdentifier rt)
        {
            Record();
        }

        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            Record();
        }
    }
}
