namespace DepthTransformer.EventBus.LocalEnumeration
{
    // 3D 类型: AI 图像处理 或 3D SBS
    public enum InterWaveType
    {
        InterWave_AI,
        InterWave_SBS,
    }

    // 交织状态
    public enum InterWaveStatus
    {
        STATUS_INTERWAVE_AI,
        STATUS_INTERWAVE_SBS,
    }

    // 眼追状态
    public enum EyeStatus
    {
    }

    // 光栅状态
    public enum RasterStatus
    {
    }
}
