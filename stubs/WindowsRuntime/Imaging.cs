// Stand-in for the Windows Runtime's Windows.Graphics.Imaging (only what WindowsOcr.cs calls), for builds outside
// Windows: SkiaSharp reads the pixel sizes and decodes the image.
using SkiaSharp;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 }
    public enum BitmapAlphaMode { Premultiplied }
    public enum ExifOrientationMode { RespectExifOrientation }
    public enum ColorManagementMode { DoNotColorManage }

    public sealed class BitmapTransform
    {
        public uint ScaledWidth { get; set; }
        public uint ScaledHeight { get; set; }
    }

    public sealed class BitmapDecoder
    {
        private readonly string path;
        public uint PixelWidth { get; }
        public uint PixelHeight { get; }

        private BitmapDecoder(string path, SKImageInfo info) =>
            (this.path, PixelWidth, PixelHeight) = (path, (uint)info.Width, (uint)info.Height);

        public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            using var codec = SKCodec.Create(stream.Path) ?? throw new InvalidDataException("Format gambar tidak dikenali.");
            return Task.FromResult(new BitmapDecoder(stream.Path, codec.Info));
        }

        /// <summary>
        /// Only the transform's scaled size is used. The stub ignores the pixel format, alpha, EXIF
        /// orientation and colour arguments and decodes the path again, while Windows honours them
        /// and reads from the stream.
        /// </summary>
        public Task<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat format, BitmapAlphaMode alpha, BitmapTransform transform,
            ExifOrientationMode orientation, ColorManagementMode color) => Task.Run(() =>
        {
            var bitmap = SKBitmap.Decode(path) ?? throw new InvalidDataException("Gambar tidak bisa dibaca.");
            if (transform.ScaledWidth == 0 || transform.ScaledHeight == 0) return new SoftwareBitmap(bitmap);
            var scaled = bitmap.Resize(new SKImageInfo((int)transform.ScaledWidth, (int)transform.ScaledHeight), SKFilterQuality.High);
            bitmap.Dispose();
            return new SoftwareBitmap(scaled);
        });
    }

    public sealed class SoftwareBitmap(SKBitmap pixels) : IDisposable
    {
        internal SKBitmap Pixels { get; } = pixels;
        public void Dispose() => Pixels.Dispose();
    }
}
