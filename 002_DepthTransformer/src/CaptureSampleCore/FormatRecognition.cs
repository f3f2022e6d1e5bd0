/*
 * Draws a source texture as a full-screen quad with one fixed vertex and pixel shader pair, either
 * into a caller's render target or into an internal texture that is then read back to CPU memory.
 * Initialize must run first: it builds the shaders, input layout, quad buffers, sampler, the
 * render and staging textures and the viewport, all sized from scaleW and scaleH at that moment.
 * Both DrawFrame overloads bind the same pipeline state on the device's immediate context and
 * issue one six-index draw. Only the tuple-returning overload copies pixels out. Release, also
 * reached through Dispose, frees the Direct3D objects created here.
 */
using DepthTransformer.EventBus;
using DepthTransformer.EventBus.LocalEnumeration;
using DepthTransformer.WindowHelper;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;
using MapFlags = SharpDX.Direct3D11.MapFlags;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace DepthTransformer.CaptureSampleCore
{
    class FormatRecognition : IDisposable
    {
        /// <summary>
        /// Each vertex is a 12-byte float3 position followed by a float2 texture coordinate at byte
        /// offset 12, both read from slot 0. The semantic names have to match the vertex shader's
        /// input signature for the layout in CreateShadersAndInputLayout to be created.
        /// </summary>
        private InputElement[] inputElements = new InputElement[]
       {
          new InputElement("myPOSITION", 0, Format.R32G32B32_Float, 0, 0),
          new InputElement("myTEXCOORD", 0, Format.R32G32_Float, 12, 0)
       };

        /// <summary>
        /// Four corners of the clip-space square, five floats each (x, y, z, u, v). Top-left (-1,1)
        /// maps to texel (0,0) and bottom-right (1,-1) to (1,1), so the source image is stretched
        /// upright over the whole viewport.
        /// </summary>
        private float[] vertices = new float[]
        {
         -1.0f, 1.0f, 0,0,0,
         1.0f, 1.0f, 0,1,0,
         -1.0f, -1.0f,0,0,1,
         1.0f, -1.0f, 0,1,1
        };

        private VertexShader vertexShader;
        private PixelShader pixelShader;
        private ShaderSignature inputSignature;
        private InputLayout inputLayout;
        private SamplerState m_sampleState;
        
        private Buffer vertexBuffer;
        private Buffer indexBuffer;
        private int m_indicesCount;
        private VertexBufferBinding vertexBufferBinding;
        private RawColor4 clearColor;
        private Texture2D scaleCopyTexture;
        private Texture2D scaleTexture;
        private RenderTargetView scaleTargetView;
        private RawViewportF viewPort;

        /// <summary>
        /// Size of the readback texture and its viewport. These are read only by Initialize, so
        /// changing them afterwards leaves existing resources at the old size.
        /// </summary>
        public int scaleW = 2560;
        public int scaleH = 1600;

        public FormatRecognition()
        {
            clearColor = new RawColor4(0, 0, 0, 1);
        }

        public void Initialize(Device device)
        {
            CreateShadersAndInputLayout(device);
            CreateVertexBuffer(device);
            CreateSamplerState(device);
            InitScaleTextureView(device, scaleW, scaleH);
            viewPort = new RawViewportF
            {
                X = 0,
                Y = 0,
                Width = scaleW,
                Height = scaleH,
                MinDepth = 0.0f,
                MaxDepth = 0.0f,
            };
            NLogService.WriteLog("FormatRecognition initialized successfully");
        }

        public (byte[], int) DrawFrame(Device device, ShaderResourceView shaderResourceView)
        {
            // All pipeline state is rebound on every call because the immediate context comes from
            // the caller and may hold other state between frames.
            device.ImmediateContext.ClearRenderTargetView(scaleTargetView, clearColor);
            device.ImmediateContext.OutputMerger.SetRenderTargets(scaleTargetView);
            device.ImmediateContext.Rasterizer.SetViewport(viewPort);

            device.ImmediateContext.InputAssembler.InputLayout = this.inputLayout;
            device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            device.ImmediateContext.InputAssembler.SetVertexBuffers(0, this.vertexBufferBinding);
            device.ImmediateContext.InputAssembler.SetIndexBuffer(this.indexBuffer, Format.R32_UInt, 0);

            device.ImmediateContext.VertexShader.Set(vertexShader);
            device.ImmediateContext.PixelShader.Set(pixelShader);

            device.ImmediateContext.PixelShader.SetSampler(0, m_sampleState);
            device.ImmediateContext.PixelShader.SetShaderResource(0, shaderResourceView);
            // The six indices form two triangles, 0-1-2 and 1-3-2, which together cover the full
            // quad.
            device.ImmediateContext.DrawIndexed(this.m_indicesCount, 0, 0);

            // The render-target texture cannot be mapped by the CPU, so it is first copied into
            // its staging twin of identical size and format.
            device.ImmediateContext.CopyResource(scaleTexture, scaleCopyTexture);
            // Mapping for read waits until the GPU has finished the copy, so this call can stall
            // the calling thread.
            DataBox map = device.ImmediateContext.MapSubresource(scaleCopyTexture, 0, SharpDX.Direct3D11.MapMode.Read, SharpDX.Direct3D11.MapFlags.None);
            int rowPitch = map.RowPitch;
            // SlicePitch spans the whole image, including any row padding. Rows are RowPitch bytes
            // apart, at least 2560 × 4 = 10240 bytes at the default width, so callers must step
            // through rows by the returned pitch rather than by width × 4.
            byte[] data = new byte[map.SlicePitch];
            NLogService.WriteLine($"RowPitch:{map.RowPitch}");
            Marshal.Copy(map.DataPointer, data, 0, map.SlicePitch);

            // The bytes are already in the managed array, so the staging texture can be unmapped
            // before returning.
            device.ImmediateContext.UnmapSubresource(scaleCopyTexture, 0);

            return (data, rowPitch);
        }

        /// <summary>
        /// Performs the same draw as the readback overload, but into the caller's target and
        /// viewport, with no copy back; the internal textures are not touched.
        /// </summary>
        public void DrawFrame(Device device, ShaderResourceView shaderResourceView, RenderTargetView renderTargetView, RawViewportF viewportF)
        {
            device.ImmediateContext.ClearRenderTargetView(renderTargetView, clearColor);
            device.ImmediateContext.OutputMerger.SetRenderTargets(renderTargetView);
            device.ImmediateContext.Rasterizer.SetViewport(viewportF);

            device.ImmediateContext.InputAssembler.InputLayout = this.inputLayout;
            device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            device.ImmediateContext.InputAssembler.SetVertexBuffers(0, this.vertexBufferBinding);
            device.ImmediateContext.InputAssembler.SetIndexBuffer(this.indexBuffer, Format.R32_UInt, 0);

            device.ImmediateContext.VertexShader.Set(vertexShader);
            device.ImmediateContext.PixelShader.Set(pixelShader);

            device.ImmediateContext.PixelShader.SetSampler(0, m_sampleState);
            device.ImmediateContext.PixelShader.SetShaderResource(0, shaderResourceView);
            device.ImmediateContext.DrawIndexed(this.m_indicesCount, 0, 0);
        }

        public void Release()
        {
            inputLayout?.Dispose();
            inputSignature?.Dispose();
            vertexBuffer?.Dispose();
            indexBuffer?.Dispose();
            vertexShader?.Dispose();
            pixelShader?.Dispose();
            scaleTargetView?.Dispose();
            scaleTexture?.Dispose();
            scaleCopyTexture?.Dispose();
            m_sampleState?.Dispose();
            NLogService.WriteLog("[FormatRecognition] Release");
        }

        private void CreateShadersAndInputLayout(Device device)
        {
            inputSignature = ShaderSignature.GetInputSignature(ShaderData.g_Texture_VS);
            vertexShader = new VertexShader(device, ShaderData.g_Texture_VS);
            pixelShader = new PixelShader(device, ShaderData.g_normalPS);
            inputLayout = new InputLayout(device, inputSignature, inputElements);
        }

        private void CreateVertexBuffer(Device device)
        {
            vertexBuffer = Buffer.Create(device, BindFlags.VertexBuffer, vertices);
            int[] mIndices = new int[]{
                0,1,2,1,3,2
            };
            m_indicesCount = mIndices.Length;
            indexBuffer = Buffer.Create(device, BindFlags.IndexBuffer, mIndices);

            // The stride is 12 + 8 = 20 bytes, which matches the five floats per vertex in the
            // vertices array.
            this.vertexBufferBinding = new VertexBufferBinding(vertexBuffer, Utilities.SizeOf<Vector3>() + Utilities.SizeOf<Vector2>(), 0);
        }

        private void CreateSamplerState(Device device)
        {
            // Uses the Direct3D 11 default description: linear filtering and clamped addressing.
            SamplerStateDescription samplerStateDesc = SamplerStateDescription.Default();
            m_sampleState = new SamplerState(device, samplerStateDesc);
        }

        private void InitScaleTextureView(Device device, int width, int height)
        {
            var desc = new Texture2DDescription
            {
                Width = width,
                Height = height,
                Format = Format.B8G8R8A8_UNorm,
                MipLevels = 1,
                ArraySize = 1,
                SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget,
                CpuAccessFlags = SharpDX.Direct3D11.CpuAccessFlags.None,
            };

            scaleTexture = new Texture2D(device, desc);
            scaleTargetView = new RenderTargetView(device, scaleTexture);

            //copy
            desc.Usage = ResourceUsage.Staging;
            // The staging copy drops all bind flags and gains CPU read access, which is what lets
            // DrawFrame map it. The other fields stay equal, so CopyResource accepts the pair.
            desc.BindFlags = BindFlags.None;
            desc.CpuAccessFlags = SharpDX.Direct3D11.CpuAccessFlags.Read;
            scaleCopyTexture = new Texture2D(device, desc);
        }

        public void Dispose()
        {
            Release();
        }
    }
}
