namespace AlgoRtcR7Fs
{
    /// <summary>
    ///     Different families of the MCU.
    /// </summary>
    public enum SynergyFamily : byte
    {
        /// <summary>
        ///     Family of high performance MCU.
        /// </summary>
        S7Series = 0x01,
        /// <summary>
        ///     Family of low power MCU.
        /// </summary>
        S1Series = 0x02,
        /// <summary>
        ///     Family of general purpose
        /// </summary>
        S5Series = 0x03
    }
}
