/*
 * Appends timestamped lines to a per-user file under local application data and starts the file
 * over once it passes 512 KiB. Any failure during a write is swallowed.
 */
namespace QSnapCraft.Diagnostics;

/// <summary>
/// Append-only diagnostic log. WPF swallows exceptions thrown inside event
/// handlers, which previously made overlay failures completely silent.
/// </summary>
internal static class Log
{
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QSnapCraft",
        "qsnapcraft.log");

    private const long MaxBytes = 512 * 1024;
    /// <summary>
    /// Read once per process: logging is off only when QSNAPCRAFT_LOG is exactly "0".
    /// </summary>
    private static readonly bool Enabled = !string.Equals(
        Environment.GetEnvironmentVariable("QSNAPCRAFT_LOG"), "0", StringComparison.Ordinal);
    /// <summary>
    /// Serialises the size check, delete and append across threads so concurrent writers neither
    /// interleave nor race the deletion.
    /// </summary>
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        if (!Enabled)
        {
            return;
        }

        try
        {
            lock (Gate)
            {
                var directory = Path.GetDirectoryName(FilePath)!;
                if (!string.IsNullOrEmpty(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                var file = new FileInfo(FilePath);
                // Rotation deletes rather than renames, so no history is kept. Once the file
                // exceeds 524,288 bytes, the next line begins a fresh file.
                if (file.Exists && file.Length > MaxBytes)
                {
                    file.Delete();
                }

                File.AppendAllText(
                    FilePath,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Diagnostics must never take the application down.
        }
    }
}
