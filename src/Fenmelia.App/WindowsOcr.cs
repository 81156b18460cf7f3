/*
 * Turns an image file on disk into plain text with the Windows OCR engine. It first resolves a
 * cached engine, then decodes the file and shrinks it to fit the engine's size limit. The result
 * is the recognized lines joined by newlines, or null when no engine exists or any step fails.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;

namespace Fenmelia.App;

/// <summary>
/// OCR on the user's machine via the Windows.Media.Ocr runtime API.
/// Free, fully on-device — uses the Windows OCR language packs already installed.
/// </summary>
public sealed class WindowsOcr : Fenmelia.Core.ITextRecognizer
{
    private OcrEngine? engine;
    /// <summary>
    /// Tries the user's profile languages first, then falls back to en-US. A found engine is
    /// cached; a null result is retried on the next call.
    /// </summary>
    private OcrEngine? Engine => engine ??= OcrEngine.TryCreateFromUserProfileLanguages() ?? OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language("en-US"));

    public async Task<string?> RecognizeAsync(string imagePath)
    {
        var eng = Engine;
        if (eng is null) return null;

        try
        {
            // StorageFile accepts only absolute paths, so relative paths are resolved first.
            var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(imagePath));
            using var ras = await file.OpenAsync(FileAccessMode.Read);
            var decoder = await BitmapDecoder.CreateAsync(ras);
            var transform = new BitmapTransform();
            var maxDim = OcrEngine.MaxImageDimension;
            if (decoder.PixelWidth > maxDim || decoder.PixelHeight > maxDim)
            {
                // Scaling by the longer side keeps the aspect ratio. For example, with a limit of
                // 2000, a 4000x3000 image gives scale 0.5 and becomes 2000x1500.
                var scale = (double)maxDim / System.Math.Max(decoder.PixelWidth, decoder.PixelHeight);
                transform.ScaledWidth = (uint)(decoder.PixelWidth * scale);
                transform.ScaledHeight = (uint)(decoder.PixelHeight * scale);
            }
            // EXIF orientation is applied so that rotated photos are read upright.
            using var bmp = await decoder.GetSoftwareBitmapAsync(
                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
            var result = await eng.RecognizeAsync(bmp);
            // An image with no text yields an empty string, not null.
            return string.Join("\n", result.Lines.Select(l => l.Text));
        }
        catch
        {
            // A missing file or an undecodable image returns null, the same as having no engine.
            return null;
        }
    }
}
