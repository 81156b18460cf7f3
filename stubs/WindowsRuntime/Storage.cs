// Stand-in for the Windows Runtime's Windows.Storage (only what WindowsOcr.cs calls), for builds outside Windows.
// A file is its path; the stream is the path opened for reading.
namespace Windows.Storage
{
    public enum FileAccessMode { Read, ReadWrite }

    public sealed class StorageFile
    {
        public string Path { get; }
        private StorageFile(string path) => Path = path;

        public static Task<StorageFile> GetFileFromPathAsync(string path) =>
            File.Exists(path) ? Task.FromResult(new StorageFile(path)) : Task.FromException<StorageFile>(new FileNotFoundException(path));

        public Task<Streams.IRandomAccessStream> OpenAsync(FileAccessMode mode) =>
            Task.FromResult<Streams.IRandomAccessStream>(new Streams.FileRandomAccessStream(Path));
    }
}

namespace Windows.Storage.Streams
{
    public interface IRandomAccessStream : IDisposable
    {
        string Path { get; }
    }

    internal sealed class FileRandomAccessStream(string path) : IRandomAccessStream
    {
        public string Path { get; } = path;
        public void Dispose() { }
    }
}

namespace Windows.Globalization
{
    public sealed class Language(string languageTag)
    {
        public string LanguageTag { get; } = languageTag;
    }
}
