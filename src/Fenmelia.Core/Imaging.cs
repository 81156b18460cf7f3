using SkiaSharp;

namespace Fenmelia.Core;

/// <summary>Offline compression of imported screenshots.</summary>
public static class Imaging
{
    public const long MaxBytes = 600 * 1024;

    /// <summary>
    /// JPEG bytes of the image at or under <paramref name="max"/>: quality first, then size in steps,
    /// so text stays readable. Null when SkiaSharp cannot decode the file (HEIC here).
    /// </summary>
    public static byte[]? CompressToJpeg(string path, long max = MaxBytes)
    {
        using var source = SKBitmap.Decode(path);
        if (source is null) return null;
        for (double scale = 1; ; scale *= 0.8)
        {
            int w = Math.Max(1, (int)(source.Width * scale)), h = Math.Max(1, (int)(source.Height * scale));
            using var canvasBitmap = new SKBitmap(w, h);
            using (var canvas = new SKCanvas(canvasBitmap))
            {
                canvas.Clear(SKColors.White); // transparent parts become white, not black
                using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
                canvas.DrawBitmap(source, new SKRect(0, 0, w, h), paint);
            }
            using var image = SKImage.FromBitmap(canvasBitmap);
            for (int quality = 90; quality >= 60; quality -= 10)
            {
                using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
                if (data.Size <= max || (w <= 16 && quality == 60)) return data.ToArray();
            }
        }
    }
}
