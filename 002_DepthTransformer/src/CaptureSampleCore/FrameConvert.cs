/*
 * Turns a source shader resource view into a width × height BGRA texture that can be both rendered
 * into and sampled later. For side-by-side input the frame goes through a FormatRecognition quad
 * pass. For every other format a native stereo renderer draws it, using the parameters set through
 * SetParax. One lock serializes DrawFrame against Release, and GetTexture hands out the result
 * texture, which this object still owns and disposes.
 */
using DepthTransformer.SYVOTIXStereoRender;
using DepthTransformer.EventBus.LocalEnumeration;
using DepthTransformer.WindowHelper;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using System;
using System.Threading;
using Device = SharpDX.Direct3D11.Device;

namespace DepthTransformer.CaptureSampleCore
{
    internal class FrameConvert : IDisposable
    {
        private Texture2D stereoTexture = null;
        private RenderTargetView stereoTargetView = null;
        private ShaderResourceView stereoResourceView = null;
        private YLStereoRenderCSharp stereoRenderCSharp = null;
        private FormatRecognition frameCopy = null;
        /// <summary>
        /// Guards DrawFrame and Release so that resources are not freed while a frame is being
        /// drawn.
        /// </summary>
        private readonly object g_lock = new object();
        private RawViewportF viewportF;

        public FrameConvert(Device device, int width, int height)
        {
            Initialize(device, width, height);
        }

        public void DrawFrame(Device device, ShaderResourceView shaderResourceView, InterWaveType format)
        {
            Monitor.Enter(g_lock);
            try
            {
                if (format == InterWaveType.InterWave_SBS)
                {
                    // Passes viewportF, so the pass-through copy fills the whole stereo texture
                    // whatever FormatRecognition's own scale size is.
                    frameCopy?.DrawFrame(device, shaderResourceView, stereoTargetView, viewportF);
                }
                else
                {
                    NLogService.WriteLog("begin frameConvert?.DrawFrame");
                    // The null-conditional call leaves rendered null when the renderer is gone.
                    // The check below treats that the same as a false result.
                    bool? rendered = stereoRenderCSharp?.Render(shaderResourceView.NativePointer, stereoTargetView.NativePointer, 1);
                    NLogService.WriteLog("end frameConvert?.DrawFrame");
                    if (rendered != true)
                    {
                        NLogService.WriteLog("Error:stereoRender render Failed!");
                    }
                }
            }
            finally
            {
                Monitor.Exit(g_lock);
            }
        }

        public Texture2D GetTexture()
        {
            if (stereoTexture == null)
            {
                NLogService.WriteLog("Error:stereoResourceView is null!");
            }
            return stereoTexture;
        }

        /// <summary>
        /// This call does not take the lock. Release sets stereoRenderCSharp to null, so this may
        /// be called only before the object is disposed.
        /// </summary>
        public void SetParax(float parax, float zerpPlane)
        {
            NLogService.WriteLog($"BasicCapture|para:{parax},zerpPlane:{zerpPlane}");
            stereoRenderCSharp.SetParax(parax, zerpPlane);
        }

        private void Initialize(Device device, int width, int height)
        {
            //立体渲染对象初始化
            stereoRenderCSharp = new YLStereoRenderCSharp();
            // A failed device init is only logged. Construction continues, and the frame size and
            // the remaining resources are still set up.
            if (stereoRenderCSharp.InitGraphicsDevice(device.NativePointer, device.ImmediateContext.NativePointer) != true)
            {
                NLogService.WriteLog("Error:stereoRender InitGraphicsDevice Failed!");
            }
            stereoRenderCSharp.SetFrameSize(width, height);
            NLogService.WriteLog("stereoRender InitGraphicsDevice Success!");

            frameCopy = new FormatRecognition();
            frameCopy.Initialize(device);
            InitStereoTextureView(device, width, height);

            viewportF = new RawViewportF
            {
                X = 0,
                Y = 0,
                Width = width,
                Height = height,
                MinDepth = 0.0f,
                MaxDepth = 0.0f,
            };
        }

        public void Dispose()
        {
            Release();
        }

        private void Release()
        {
            // Taking the lock makes Release wait for any DrawFrame in progress. Fields are nulled
            // afterwards, so a later side-by-side DrawFrame skips the draw through the
            // null-conditional call.
            Monitor.Enter(g_lock);
            stereoRenderCSharp?.Release();
            stereoRenderCSharp = null;
            frameCopy?.Dispose();
            frameCopy = null;

            stereoResourceView?.Dispose();
            stereoResourceView = null;
            stereoTargetView?.Dispose();
            stereoTargetView = null;
            stereoTexture?.Dispose();
            stereoTexture = null;
            Monitor.Exit(g_lock);
        }

        private void InitStereoTextureView(Device device, int width, int height)
        {
            // The texture is bound both as a render target, for the draws in DrawFrame, and as a
            // shader resource, so it can be sampled afterwards.
            var desc = new Texture2DDescription
            {
                Width = width,
                Height = height,
                Format = Format.B8G8R8A8_UNorm,
                MipLevels = 1,
                ArraySize = 1,
                SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                CpuAccessFlags = SharpDX.Direct3D11.CpuAccessFlags.None,
            };
            // Each view is disposed and recreated along with the texture, so none keeps pointing
            // at a released texture. On the first call all three are null and these checks do
            // nothing.
            if (stereoTexture != null)
            {
                stereoTexture.Dispose();
                stereoTexture = null;
            }
            stereoTexture = new Texture2D(device, desc);
            if (stereoResourceView != null)
            {
                stereoResourceView.Dispose();
                stereoResourceView = null;
            }
            stereoResourceView = new ShaderResourceView(device, stereoTexture);

            if (stereoTargetView != null)
            {
                stereoTargetView.Dispose();
                stereoTargetView = null;
            }
            stereoTargetView = new RenderTargetView(device, stereoTexture);
        }
    }
}
