using System.ComponentModel;

namespace AlgoRtcR7Fs
{
    /// <summary>
    ///     Enumeration capable of containing the feature flags.
    ///     Make sure the values are with in 32-bit value.
    /// </summary>
    public enum SynergyFeatureSelection
    {
        /// <summary>
        ///     Disable: Zero
        /// </summary>
        [Description("Disable")] Disable = 0x00000000,

        /// <summary>
        ///     Enable: 1
        /// </summary>
        [Description("Enable")] Enable = 0x00000001,
    }
}
