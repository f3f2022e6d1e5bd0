/*
 * Holds process-wide status values, calibration factors and an id in one shared object that is
 * created lazily. Fields are public and volatile, so threads read the latest written value without
 * locks. The instance and Instance properties both return the same object, which is built on first
 * access.
 */
using DepthTransformer.EventBus;
using System;

namespace DepthTransformer
{
    // 单例类示例
    class GlobalStatusManager
    {
        public volatile EventBus.LocalEnumeration.InterWaveType _iInterWaveType; // AI Image Processing & 3D SBS
        public volatile EventBus.LocalEnumeration.InterWaveStatus _iInterWaveStatus; //AI inference status
        public volatile EventBus.LocalEnumeration.EyeStatus _iEyeStatus; // Eye detect status
        public volatile EventBus.LocalEnumeration.RasterStatus _iRasterStatus; // Raster status

        //dual screen mode calibration factors
        public volatile float _calibration_a = 1.0f;
        public volatile float _calibration_b = 0.0f;

        public volatile bool _bInterWaveRet = false;
        public volatile bool _bEyeCrackrRet = false;
        public volatile bool _bRasterRet = false;

        public string _uuid = "";

        // 单例引用
        private static readonly Lazy<GlobalStatusManager> _lazyInstance
        = new Lazy<GlobalStatusManager>(() =>
        {
            var instance = new GlobalStatusManager();
            return instance;
        });

        // 公开静态实例
        public static GlobalStatusManager instance => _lazyInstance.Value;

        // 私有构造函数
        private GlobalStatusManager() { }

        // 公开实例属性
        public static GlobalStatusManager Instance
        {
            get { return instance; }
        }
    }
}
