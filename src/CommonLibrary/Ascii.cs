namespace CommonLibrary
{
    /// <summary>
    /// ASCII control characters of the device protocols.
    /// </summary>
    public static class Ascii
    {
        public const byte NUL = 0x00;
        public const byte SOH = 0x01;
        public const byte STX = 0x02;
        public const byte ETX = 0x03;
    }
}
