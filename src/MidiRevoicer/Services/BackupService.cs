/*
 * Zips the whole per-user data folder into a file and restores such a file over it; both calls
 * create the folder first.
 */
using System.IO;
using System.IO.Compression;

namespace MidiRevoicer;

/// <summary>アプリのデータ（%AppData%\MidiRevoicer）を丸ごとZIPにして戻す。</summary>
public static class BackupService
{
    static string AppDataDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MidiRevoicer");

    /// <summary>アプリのデータをZIPファイルに保存する</summary>
    public static void Export(string zipPath)
    {
        // Removed first because CreateFromDirectory fails when the target file already exists.
        if (File.Exists(zipPath)) File.Delete(zipPath);
        Directory.CreateDirectory(AppDataDir);
        ZipFile.CreateFromDirectory(AppDataDir, zipPath, CompressionLevel.Optimal, includeBaseDirectory: false);
    }

    /// <summary>ZIPの中身をそのまま上書き戻す（アプリは再起動が必要）</summary>
    public static void Import(string zipPath)
    {
        Directory.CreateDirectory(AppDataDir);
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            if (string.IsNullOrEmpty(entry.Name)) continue; // フォルダはスキップ
            // Only the entry's file name is used, so folders in the archive are flattened and
            // same-named entries overwrite each other in entry order.
            var dest = Path.Combine(AppDataDir, entry.Name); // ファイル直下のみ想定
            entry.ExtractToFile(dest, overwrite: true);
        }
    }
}
