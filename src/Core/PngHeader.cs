/*
 * Reads the width and height a PNG declares in its header without decoding the image. The array
 * must begin with the fixed signature and carry the IHDR chunk type at the standard position, and
 * both big-endian dimensions must be nonzero and fit in an int.
 */
namespace AskaConfigForge.Core;

/// <summary>
/// The size a PNG declares of itself — its IHDR chunk's width and height.
/// </summary>
public static class PngHeader
{
    private const int Length = 24;

    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];
    private static readonly byte[] Ihdr = [(byte)'I', (byte)'H', (byte)'D', (byte)'R'];

    public static bool TryRead(byte[] bytes, out int width, out int height)
    {
        width = 0;
        height = 0;
        // 24 bytes reach the end of the height field at offsets 20 to 23, so a shorter array fails
        // here before any index could overrun.
        if (bytes == null || bytes.Length < Length) { return false; }

        for (var i = 0; i < Signature.Length; i++)
        {
            if (bytes[i] != Signature[i]) { return false; }
        }

        for (var i = 0; i < Ihdr.Length; i++)
        {
            // Offset 12 skips the eight signature bytes and the chunk's four-byte length.
            if (bytes[12 + i] != Ihdr[i]) { return false; }
        }

        var w = BigEndian(bytes, 16);
        var h = BigEndian(bytes, 20);

        // The fields are unsigned and can exceed int.MaxValue; rejecting those keeps the casts
        // below from going negative.
        if (w == 0 || h == 0 || w > int.MaxValue || h > int.MaxValue) { return false; }

        width = (int)w;
        height = (int)h;

        return true;
    }

    private static uint BigEndian(byte[] bytes, int offset)
        => ((uint)bytes[offset] << 24) | ((uint)bytes[offset + 1] << 16) | ((uint)bytes[offset + 2] << 8) | bytes[offset + 3];
}
