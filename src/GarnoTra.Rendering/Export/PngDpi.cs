/*
 * Rewrites an encoded PNG to record its physical resolution, and reads that resolution back.
 * SetDpi checks the signature and the leading IHDR chunk, then copies each chunk through up to
 * IEND. While copying it drops any pHYs chunk and inserts a newly built one right after IHDR.
 * ReadDpi walks the same chunk chain and decodes the first metre-unit pHYs. New chunks are framed
 * with a CRC-32 from a lookup table built once.
 */
using System.Buffers.Binary;
using System.Text;

namespace GarnoTra.Rendering.Export;

/// <summary>
/// Stamps the physical resolution into an encoded PNG's <c>pHYs</c> chunk.
/// </summary>
public static class PngDpi
{
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>
    /// Returns <paramref name="png"/> with its <c>pHYs</c> chunk set to <paramref name="dpi"/>
    /// (rounded to whole pixels per metre), inserted right after <c>IHDR</c>; an existing
    /// <c>pHYs</c> chunk is replaced.
    /// </summary>
    public static byte[] SetDpi(byte[] png, double dpi)
    {
        if (dpi <= 0) throw new ArgumentOutOfRangeException(nameof(dpi));
        // The minimum length covers the 8-byte signature plus a whole 25-byte IHDR chunk (13 data
        // bytes and 12 bytes of framing), and IHDR must come first.
        if (png.Length < Signature.Length + 25
            || !png.AsSpan(0, 8).SequenceEqual(Signature)
            || Type(png, 8) != "IHDR")
            throw new ArgumentException("Not a PNG image.", nameof(png));

        // Example: 300 DPI gives 300 / 0.0254 = 11811.02, stored as 11811 pixels per metre on both
        // axes.
        uint pixelsPerMeter = (uint)Math.Round(dpi / 0.0254);
        var phys = new byte[9];
        BinaryPrimitives.WriteUInt32BigEndian(phys.AsSpan(0), pixelsPerMeter);
        BinaryPrimitives.WriteUInt32BigEndian(phys.AsSpan(4), pixelsPerMeter);
        phys[8] = 1; // metre
        byte[] physChunk = Chunk("pHYs", phys);

        using var output = new MemoryStream(png.Length + physChunk.Length);
        output.Write(png, 0, 8);
        int pos = 8;
        bool inserted = false;
        while (pos + 12 <= png.Length)
        {
            int length = (int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(pos));
            // Each chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC, hence 12
            // bytes beyond the data.
            int size = 12 + length;
            if (length < 0 || pos + size > png.Length)
                throw new ArgumentException("Corrupt PNG chunk.", nameof(png));
            string type = Type(png, pos);
            // Existing pHYs chunks are skipped wherever they appear, so only the inserted one
            // remains.
            if (type != "pHYs") output.Write(png, pos, size);
            if (type == "IHDR" && !inserted)
            {
                output.Write(physChunk);
                inserted = true;
            }
            pos += size;
            // Bytes after IEND are not copied.
            if (type == "IEND") break;
        }
        return output.ToArray();
    }

    /// <summary>The embedded resolution in DPI, or <c>null</c> if the image has none.</summary>
    public static double? ReadDpi(byte[] png)
    {
        int pos = 8;
        while (pos + 12 <= png.Length)
        {
            int length = (int)BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(pos));
            // Only a 9-byte pHYs whose unit byte is 1 (metre) is decoded; other pHYs chunks are
            // passed over.
            if (Type(png, pos) == "pHYs" && length == 9 && png[pos + 16] == 1)
            {
                uint pixelsPerMeter = BinaryPrimitives.ReadUInt32BigEndian(png.AsSpan(pos + 8));
                // Example: 11811 pixels per metre reads back as 299.9994, rounded to 300.0.
                return Math.Round(pixelsPerMeter * 0.0254, 1);
            }
            pos += 12 + length;
        }
        return null;
    }

    private static string Type(byte[] png, int chunkOffset)
        => Encoding.ASCII.GetString(png, chunkOffset + 4, 4);

    private static byte[] Chunk(string type, byte[] data)
    {
        var chunk = new byte[12 + data.Length];
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(0), (uint)data.Length);
        Encoding.ASCII.GetBytes(type.AsSpan(), chunk.AsSpan(4));
        data.CopyTo(chunk, 8);
        // The CRC covers the type and data but not the length field.
        BinaryPrimitives.WriteUInt32BigEndian(chunk.AsSpan(8 + data.Length),
            Crc(chunk.AsSpan(4, 4 + data.Length)));
        return chunk;
    }

    private static uint Crc(ReadOnlySpan<byte> bytes)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in bytes)
            crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFF;
    }

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int k = 0; k < 8; k++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[i] = c;
        }
        return table;
    }
}
