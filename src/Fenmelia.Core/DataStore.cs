/*
 * Loads and saves typed JSON files inside one directory. Load never throws for unreadable or
 * invalid files: it falls back to new T() and records the problem in Errors. Save writes to a
 * temporary file, then moves it over the target.
 */
using System.Text.Json;

namespace Fenmelia.Core;

/// <summary>The app's JSON files in its data folder.</summary>
public sealed class DataStore(string directory)
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public string Directory { get; } = directory;
    public static string DefaultDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fenmelia Report Assistant");

    /// <summary>Files that failed to load; their defaults are in use.</summary>
    public List<string> Errors { get; } = [];

    public string PathOf(string file) => Path.Combine(Directory, file);

    public T Load<T>(string file) where T : new()
    {
        string path = PathOf(file);
        try
        {
            // A missing file, or JSON that deserialises to null, gives the default without adding
            // an entry to Errors.
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json) ?? new T() : new T();
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
        {
            Errors.Add($"{file} tidak bisa dibaca ({e.Message}). Data bawaan dipakai.");
            return new T();
        }
    }

    public void Save<T>(string file, T value)
    {
        // The directory is created on every save, so the first save after a fresh install
        // succeeds.
        System.IO.Directory.CreateDirectory(Directory);
        string temp = PathOf(file + ".tmp");
        // If writing the temporary file fails, the existing target file is left as it was.
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
        File.Move(temp, PathOf(file), true);
    }
}
