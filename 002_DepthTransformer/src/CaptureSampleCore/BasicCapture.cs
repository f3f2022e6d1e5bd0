using DepthTransformer.WindowHelper;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Threading;
using System.Windows.Forms;
using Device = SharpDX.Direct3D11.Device;

namespace DepthTransformer.CaptureSampleCore
{
    /// <summary>
    /// Takes the primary output through DXGI desktop duplication, puts each frame through
    /// FrameConvert and presents the result on a borderless full-screen topmost window that keeps
    /// itself out of capture.
    /// </summary>
    class BasicCapture : IDisposable
    {
        private readonly Device device;
        private readonly OutputDuplication duplication;
        private readonly FrameConvert frameConvert;
        private readonly Form outputWindow;
        private readonly SwapChain swapChain;
        private readonly Texture2D backBuffer;
        private readonly Thread captureThread;
        private volatile bool running = true;

        public BasicCapture()
        {
            using (var factory = new Factory1())
            using (var adapter = factory.GetAdapter1(0))
            using (var output = adapter.GetOutput(0))
            using (var output1 = output.QueryInterface<Output1>())
            {
                device = new Device(adapter, DeviceCreationFlags.BgraSupport);
                duplication = output1.DuplicateOutput(device);

                var bounds = output1.Description.DesktopBounds;
                int width = bounds.Right - bounds.Left;
                int height = bounds.Bottom - bounds.Top;

                frameConvert = new FrameConvert(device, width, height);
                frameConvert.SetParax(Properties.Settings.Default.stereo_parax, Properties.Settings.Default.zero_panel);

                outputWindow = new Form
                {
                    FormBorderStyle = FormBorderStyle.None,
                    StartPosition = FormStartPosition.Manual,
                    Bounds = new System.Drawing.Rectangle(bounds.Left, bounds.Top, width, height),
                    TopMost = true,
                    ShowInTaskbar = false,
                };
                outputWindow.Show();
                // 与提示窗口相同：不激活、工具窗口、鼠标穿透，且不被截屏
                int exStyle = User32.GetWindowLong(outputWindow.Handle, -20);
                User32.SetWindowLong(outputWindow.Handle, -20, exStyle | 0x08000000 | 0x00000080 | 0x00000020);
                User32.SetWindowDisplayAffinity(outputWindow.Handle, 0x00000011); // WDA_EXCLUDEFROMCAPTURE

                swapChain = new SwapChain(factory, device, new SwapChainDescription
                {
                    BufferCount = 1,
                    ModeDescription = new ModeDescription(width, height, new Rational(60, 1), Format.B8G8R8A8_UNorm),
                    IsWindowed = true,
                    OutputHandle = outputWindow.Handle,
                    SampleDescription = new SampleDescription(1, 0),
                    SwapEffect = SwapEffect.Discard,
                    Usage = Usage.RenderTargetOutput,
                });
                backBuffer = swapChain.GetBackBuffer<Texture2D>(0);
            }

            captureThread = new Thread(CaptureLoop) { IsBackground = true };
            captureThread.Start();
        }

        public void SetParax(float parax, float zeroPlane)
        {
            frameConvert.SetParax(parax, zeroPlane);
        }

        private void CaptureLoop()
        {
            while (running)
            {
                // A timeout means the screen has not changed.
                if (duplication.TryAcquireNextFrame(100, out _, out SharpDX.DXGI.Resource resource).Failure)
                {
                    continue;
                }
                using (resource)
                using (var texture = resource.QueryInterface<Texture2D>())
                using (var view = new ShaderResourceView(device, texture))
                {
                    frameConvert.DrawFrame(device, view, GlobalStatusManager.Instance._iInterWaveType);
                    device.ImmediateContext.CopyResource(frameConvert.GetTexture(), backBuffer);
                }
                swapChain.Present(1, PresentFlags.None);
                duplication.ReleaseFrame();
            }
        }

        public void Dispose()
        {
            running = false;
            captureThread.Join();
            frameConvert.Dispose();
            duplication.Dispose();
            backBuffer.Dispose();
            swapChain.Dispose();
            device.Dispose();
            outputWindow.Close();
        }
    }
}
