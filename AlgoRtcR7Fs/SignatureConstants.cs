namespace AlgoRtcR7Fs
{
    /// <summary>
    ///     Offsets of fields within the signature.
    /// </summary>
    public static class SignatureConstants
    {
        public const byte NoaOffset = 8;
        public const byte TypOffset = 9;
    }
}
