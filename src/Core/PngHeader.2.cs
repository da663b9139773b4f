namespace AskaConfigForge.Core;


// The size of a PNG, read from its header.
public static class PngHeader
{
    private const int Length = 24;
    private static readonly byte[] Signature = { 0x89, (byte) 'P', (byte) 'N', (byte) 'G', 13, 10, 26, 10 };
    private static readonly byte[] Ihdr = { (byte) 'I', (byte) 'H', (byte) 'D', (byte) 'R' };

    // Signature, the fixed length of IHDR, big-endian width/height. A width or height of zero
    // or above int.MaxValue is refused.
    public static bool TryRead(byte[]? bytes, out int width, out int height)
    {
        width = 0;
        height = 0;
        if (bytes is null || bytes.Length < Length)
            return false;

        for (int i = 0; i < Signature.Length; i++)
            if (bytes[i] != Signature[i])
                return false;

        for (int i = 0; i < Ihdr.Length; i++)
            if (bytes[12 + i] != Ihdr[i])
                return false;

        uint w = BigEndian(bytes, 16), h = BigEndian(bytes, 20);
        if (w == 0 || h == 0 || w > int.MaxValue || h > int.MaxValue)
            return false;

        width = (int) w;
        height = (int) h;
        return true;
    }

    private static uint BigEndian(byte[] bytes, int offset) =>
        ((uint) bytes[offset] << Length) | ((uint) bytes[offset + 1] << 16) | ((uint) bytes[offset + 2] << 8) | bytes[offset + 3];
}
