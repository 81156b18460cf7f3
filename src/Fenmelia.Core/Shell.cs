using System.Diagnostics;

namespace Fenmelia.Core;

/// <summary>The operating system's shell: open, show in the file manager, move to the Recycle Bin.</summary>
public static class Shell
{
    /// <summary>Opens a file, folder or URL with its default program.</summary>
    public static void Open(string pathOrUrl)
    {
        if (OperatingSystem.IsWindows()) Process.Start(new ProcessStartInfo(pathOrUrl) { UseShellExecute = true });
        else Process.Start(OperatingSystem.IsMacOS() ? "open" : "xdg-open", [pathOrUrl]);
    }

    /// <summary>Explorer with the file selected on Windows; the containing folder elsewhere.</summary>
    public static void Reveal(string path)
    {
        if (OperatingSystem.IsWindows()) Process.Start("explorer.exe", $"/select,\"{path}\"");
        else Open(Path.GetDirectoryName(path)!);
    }

    /// <summary>Moves a file to the Recycle Bin (the freedesktop trash outside Windows).</summary>
    public static void MoveToTrash(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(path,
                Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            return;
        }
        if (!File.Exists(path)) throw new FileNotFoundException($"File “{Path.GetFileName(path)}” tidak ditemukan.");
        string data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: > 0 } x
            ? x : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
        string files = Path.Combine(data, "Trash", "files"), info = Path.Combine(data, "Trash", "info");
        Directory.CreateDirectory(files);
        Directory.CreateDirectory(info);
        string name = Path.GetFileName(path);
        for (int n = 2; File.Exists(Path.Combine(files, name)) || File.Exists(Path.Combine(info, name + ".trashinfo")); n++)
            name = $"{Path.GetFileNameWithoutExtension(path)}.{n}{Path.GetExtension(path)}";
        File.WriteAllText(Path.Combine(info, name + ".trashinfo"),
            $"[Trash Info]\nPath={Uri.EscapeDataString(Path.GetFullPath(path)).Replace("%2F", "/")}\nDeletionDate={DateTime.Now:yyyy-MM-ddTHH:mm:ss}\n");
        File.Move(path, Path.Combine(files, name));
    }
}
