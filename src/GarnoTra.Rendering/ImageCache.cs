using SkiaSharp;

namespace GarnoTra.Rendering;

/// <summary>
/// Decoded images by file path, least recently used dropped first. Images are decoded no larger
/// than <c>maxSidePx</c> on their longer side. Safe to use from several threads.
/// </summary>
public sealed class ImageCache : IDisposable
{
    /// <summary>The cache render contexts use unless a pass brings its own.</summary>
    public static ImageCache Shared { get; } = new(32, 1600);

    private readonly int _maxEntries;
    private readonly int _maxSidePx;
    private readonly object _gate = new();
    // Most recently used first.
    private readonly LinkedList<Entry> _order = new();
    private readonly Dictionary<string, LinkedListNode<Entry>> _byPath = new(StringComparer.Ordinal);
    private bool _disposed;

    public ImageCache(int maxEntries, int maxSidePx)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxEntries, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxSidePx, 1);
        _maxEntries = maxEntries;
        _maxSidePx = maxSidePx;
    }

    /// <summary>
    /// The image at <paramref name="path"/>, or <c>null</c> with the reason in
    /// <paramref name="error"/>. A file changed on disk since it was cached is read again. The
    /// image belongs to the cache: callers must not dispose it.
    /// </summary>
    public SKImage? Get(string? path, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(path)) { error = "no file given"; return null; }
        string full;
        DateTime stamp;
        try
        {
            full = Path.GetFullPath(path);
            if (!File.Exists(full)) { error = "the file does not exist"; return null; }
            stamp = File.GetLastWriteTimeUtc(full);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            error = ex.Message;
            return null;
        }

        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_byPath.TryGetValue(full, out var node))
            {
                if (node.Value.Stamp == stamp)
                {
                    _order.Remove(node);
                    _order.AddFirst(node);
                    return node.Value.Image;
                }
                // Changed on disk: forget the old decode (left to the finalizer, see Trim).
                _order.Remove(node);
                _byPath.Remove(full);
            }

            SKImage image;
            try { image = Load(full); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                error = ex.Message;
                return null;
            }
            _byPath[full] = _order.AddFirst(new Entry(full, stamp, image));
            Trim();
            return image;
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            foreach (var entry in _order) entry.Image.Dispose();
            _order.Clear();
            _byPath.Clear();
        }
    }

    private void Trim()
    {
        // Dropped images are not disposed here: another thread may be drawing one it got a moment
        // ago. The finalizer frees them once nothing holds them.
        while (_order.Count > _maxEntries)
        {
            var last = _order.Last!;
            _order.RemoveLast();
            _byPath.Remove(last.Value.Path);
        }
    }

    private SKImage Load(string path)
    {
        using var codec = SKCodec.Create(path) ?? throw new InvalidDataException("the file is not an image this program can read");
        var info = codec.Info;
        // JPEG can decode straight to 1/2, 1/4 or 1/8 size; other formats report their full size.
        float want = Math.Min(1f, (float)_maxSidePx / Math.Max(info.Width, info.Height));
        var size = codec.GetScaledDimensions(want);
        var decodeInfo = new SKImageInfo(size.Width, size.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        var bitmap = new SKBitmap(decodeInfo);
        try
        {
            var result = codec.GetPixels(decodeInfo, bitmap.GetPixels());
            if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
                throw new InvalidDataException($"the image could not be decoded ({result})");

            int longest = Math.Max(bitmap.Width, bitmap.Height);
            if (longest > _maxSidePx)
            {
                double f = (double)_maxSidePx / longest;
                var smaller = bitmap.Resize(new SKImageInfo(Math.Max(1, (int)Math.Round(bitmap.Width * f)),
                    Math.Max(1, (int)Math.Round(bitmap.Height * f)), SKColorType.Rgba8888, SKAlphaType.Premul), SKFilterQuality.High)
                    ?? throw new InvalidDataException("the image could not be scaled");
                bitmap.Dispose();
                bitmap = smaller;
            }

            // FromBitmap copies a mutable bitmap's pixels, so the bitmap can go.
            return SKImage.FromBitmap(bitmap) ?? throw new InvalidDataException("the image could not be decoded");
        }
        finally { bitmap.Dispose(); }
    }

    private sealed record Entry(string Path, DateTime Stamp, SKImage Image);
}
