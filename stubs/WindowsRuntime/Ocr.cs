// Stand-in for the Windows Runtime's Windows.Media.Ocr (only what WindowsOcr.cs calls), for builds outside Windows:
// Debian's tesseract (package tesseract-ocr) reads the bitmap. No engine when tesseract is not installed.
using System.Diagnostics;
using SkiaSharp;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr
{
    public sealed class OcrLine(string text)
    {
        public string Text { get; } = text;
    }

    public sealed class OcrResult(IReadOnlyList<OcrLine> lines)
    {
        public IReadOnlyList<OcrLine> Lines { get; } = lines;
    }

    public sealed class OcrEngine
    {
        private readonly string languages;
        private OcrEngine(string languages) => this.languages = languages;

        public static uint MaxImageDimension => 10000;

        /// <summary>Indonesian and English, of those tesseract has.</summary>
        public static OcrEngine? TryCreateFromUserProfileLanguages() =>
            Installed() is { } have && new[] { "ind", "eng" }.Where(have.Contains).ToList() is { Count: > 0 } use
                ? new OcrEngine(string.Join("+", use)) : null;

        /// <summary>
        /// Any tag starting with "id" maps to Indonesian and every other language to English.
        /// Windows instead returns null for a language it has no recognizer for. Like the profile
        /// variant, this stub goes by what tesseract lists, not by the user's profile languages.
        /// </summary>
        public static OcrEngine? TryCreateFromLanguage(Windows.Globalization.Language language) =>
            Installed()?.Contains(language.LanguageTag.StartsWith("id") ? "ind" : "eng") == true
                ? new OcrEngine(language.LanguageTag.StartsWith("id") ? "ind" : "eng") : null;

        private static HashSet<string>? Installed()
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo("tesseract", "--list-langs") { RedirectStandardOutput = true })!;
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode == 0 ? output.Split('\n').Skip(1).Select(l => l.Trim()).ToHashSet() : null;
            }
            catch (System.ComponentModel.Win32Exception) { return null; }
        }

        private static async Task<(bool Ok, string Output)> Run(params string[] args)
        {
            var start = new ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in args) start.ArgumentList.Add(a);
            using var process = Process.Start(start)!;
            var output = process.StandardOutput.ReadToEndAsync();
            await process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();
            return (process.ExitCode == 0, await output);
        }

        public async Task<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            string image = Path.Combine(Path.GetTempPath(), $"fenmelia-ocr-{Guid.NewGuid():N}.png");
            try
            {
                using (var data = bitmap.Pixels.Encode(SKEncodedImageFormat.Png, 100))
                using (var file = File.Create(image))
                    data.SaveTo(file);
                var (ok, text) = await Run(image, "stdout", "-l", languages);
                if (!ok) throw new InvalidOperationException("tesseract gagal membaca gambar.");
                return new OcrResult(text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Select(l => new OcrLine(l)).ToList());
            }
            finally { File.Delete(image); }
        }
    }
}
