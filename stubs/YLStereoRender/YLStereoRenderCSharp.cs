// Stand-in for the vendor's native stereo renderer (not rebuilt here): the members FrameConvert
// calls. It renders nothing and says so, so FrameConvert logs its failure and carries on.
using System;

namespace DepthTransformer.SYVOTIXStereoRender
{
    public class YLStereoRenderCSharp
    {
        public bool InitGraphicsDevice(IntPtr device, IntPtr deviceContext)
        {
            return false;
        }

        public void SetFrameSize(int width, int height)
        {
        }

        public bool Render(IntPtr shaderResourceView, IntPtr renderTargetView, int frameCount)
        {
            return false;
        }

        public void SetParax(float parax, float zeroPlane)
        {
        }

        public void Release()
        {
        }
    }
}
