namespace DepthTransformer.WindowHelper
{
    public static class MessageHelp
    {
        public delegate void ShortcutSettingsChanged(ShortcutType type);
        public delegate void InferDeviceChanged();

        /// <summary>
        /// The program's hotkeys. The value is the KeyId the partner app uses in Set3DHotkey and
        /// Query3DHotkey.
        /// </summary>
        public enum ShortcutType
        {
            Stereo = 1,
            StereoParaxAdd = 2,
            StereoParaxSubtract = 3,
        }
    }
}
