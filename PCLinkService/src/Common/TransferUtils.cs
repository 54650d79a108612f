namespace PCLinkService.Common
{
    /// <summary>
    /// Integer fields on the notification and file-transfer streams are big-endian (network
    /// order, as the phone's Java streams write them). Readers take the first 4 or 8 bytes of a
    /// buffer that may be longer.
    /// </summary>
    static class TransferUtils
    {
        public static int byteArrayToInt(byte[] b)
        {
            return (b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3];
        }

        public static long byteArrayToLong(byte[] b)
        {
            long value = 0;
            for (int i = 0; i < 8; i++)
            {
                value = (value << 8) | b[i];
            }
            return value;
        }

        public static byte[] intToByteArray(int value)
        {
            return new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        public static byte[] longToByteArray(long value)
        {
            byte[] b = new byte[8];
            for (int i = 7; i >= 0; i--, value >>= 8)
            {
                b[i] = (byte)value;
            }
            return b;
        }

    }
}
