using SharpDX.D3DCompiler;

namespace DepthTransformer.CaptureSampleCore
{
    /// <summary>
    /// FormatRecognition's shaders, compiled from this HLSL when first used: the vertex shader
    /// takes its input layout (myPOSITION, myTEXCOORD) and passes the texture coordinate on, the
    /// pixel shader samples texture t0 with sampler s0.
    /// </summary>
    static class ShaderData
    {
        private const string Source = @"
Texture2D g_Texture : register(t0);
SamplerState g_Sampler : register(s0);

struct VS_INPUT
{
    float3 pos : myPOSITION;
    float2 tex : myTEXCOORD;
};

struct PS_INPUT
{
    float4 pos : SV_POSITION;
    float2 tex : TEXCOORD0;
};

PS_INPUT VS(VS_INPUT input)
{
    PS_INPUT output;
    output.pos = float4(input.pos, 1.0f);
    output.tex = input.tex;
    return output;
}

float4 PS(PS_INPUT input) : SV_Target
{
    return g_Texture.Sample(g_Sampler, input.tex);
}";

        public static readonly byte[] g_Texture_VS = ShaderBytecode.Compile(Source, "VS", "vs_4_0").Bytecode.Data;
        public static readonly byte[] g_normalPS = ShaderBytecode.Compile(Source, "PS", "ps_4_0").Bytecode.Data;
    }
}
