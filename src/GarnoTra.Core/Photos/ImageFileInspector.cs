namespace GarnoTra.Core.Photos;

public enum PhotoMatchStrategy
{
    /// <summary>The file name (without extension) is the record ID.</summary>
    ByRecordId = 0,
    /// <summary>The file name is the one given in the record's photo column.</summary>
    ByPhotoColumn = 1,
    /// <summary>The file name (without extension) equals another field's value.</summary>
    ByField = 2,
}

/// <summary>Whether a file is a usable image; Format is "png" or "jpeg" when it is.</summary>
public sealed record ImageCheck(bool IsValid, string? Problem, string? Format);

/// <summary>Tells PNG and JPEG files apart by their content, never by their name.</summary>
public static class ImageFileInspector
{
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];

    public static ImageCheck Check(string path)
    {
        var head = new byte[8];
        int read;
        try
        {
            using var stream = File.OpenRead(path);
            if (stream.Length == 0)
                return new ImageCheck(false, "The file is empty.", null);
            read = stream.ReadAtLeast(head, head.Length, throwOnEndOfStream: false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ImageCheck(false, "The file could not be read: " + ex.Message, null);
        }

        if (read == 8 && head.AsSpan().SequenceEqual(PngSignature))
            return new ImageCheck(true, null, "png");
        if (read >= 3 && head[0] == 0xFF && head[1] == 0xD8 && head[2] == 0xFF)
            return new ImageCheck(true, null, "jpeg");
        return new ImageCheck(false, "Not a PNG or JPEG image.", null);
    }
}
