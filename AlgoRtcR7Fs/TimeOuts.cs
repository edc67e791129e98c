namespace AlgoRtcR7Fs
{
    /// <summary>
    ///     Timeout values to execute commands.
    /// </summary>
    public enum TimeOuts : long
    {
        /// <summary>
        ///     Timeout of 100 milliseconds.
        /// </summary>
        TIMEOUT_100MS = 100L,
        /// <summary>
        ///     Timeout of 3 seconds.
        /// </summary>
        TIMEOUT_3S = 3 * 1000L,
        /// <summary>
        ///     Timeout of 100 seconds.
        /// </summary>
        TIMEOUT_100S = 100 * 1000L,
    }
}
