namespace DepthTransformer
{
    /// <summary>
    /// The "what" values the eye-tracking service sends.
    /// </summary>
    public static class MessageId
    {
        public const int SDSOLER_INVALID = 0;
        public const int SDSOLER_START = 1;
        public const int SDSOLER_TRACKING = 2;
        public const int SDSOLER_CLOSE_DISTANCE = 3;
        public const int SDSOLER_FAR_DISTANCE = 4;
    }
}
