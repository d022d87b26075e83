using System.IO;

namespace BelroRix.Tray;

/// <summary>The tray's log: %LOCALAPPDATA%\BelroRix\tray.log.</summary>
public static class TrayLog
{
    private static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelroRix", "tray.log");
    private static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message, null);

    public static void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);

    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}" +
                                            (ex is null ? "" : $": {ex.GetType().Name}: {ex.Message}") + Environment.NewLine);
            }
        }
        catch
        {
            // Logging never takes the tray down.
        }
    }
}
