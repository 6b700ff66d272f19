/*
 * Waits for a given process to exit, installs the files from a zip archive into the folder of the
 * app path, then starts the app through explorer.exe and deletes the archive. ApplyUpdate extracts
 * into a fresh temp folder, rejects any entry resolving outside the install folder, skips database
 * files, and moves each file in, parking replaced files in a backup folder so a failure undoes the
 * moves made so far. Any exception shows an error box and returns 1.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            var values = Parse(args);
            // A non-numeric id throws here and ends in the error box with exit code 1.
            var processId = int.Parse(values["--pid"]);
            var zip = Path.GetFullPath(values["--zip"]);
            var app = Path.GetFullPath(values["--app"]);
            var dir = Path.GetDirectoryName(app)!;

            try
            {
                // GetProcessById throws ArgumentException when no process has that id, so an
                // already finished process counts as exited.
                using (var process = Process.GetProcessById(processId)) process.WaitForExit();
            }
            catch (ArgumentException)
            {
                // The process has already exited.
            }
            ApplyUpdate(zip, dir);

            // The quotes keep an app path with spaces as one argument.
            var start = new ProcessStartInfo("explorer.exe", $"\"{app}\"") { UseShellExecute = true };
            Process.Start(start);
            // The archive is only deleted after a successful install, so after a failure it stays
            // in place.
            File.Delete(zip);
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Das Update konnte nicht installiert werden.\n\n" + ex.Message,
                "LigaTipper-Update",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            return 1;
        }
    }

    private static Dictionary<string, string> Parse(string[] args)
    {
        // Expects exactly three key/value pairs, e.g. --pid 42 --zip u.zip --app L.exe; a repeated
        // key makes Add throw.
        if (args.Length != 6) throw new ArgumentException("Ungültige Updater-Parameter.");
        var values = new Dictionary<string, string>();
        for (var i = 0; i < args.Length; i += 2) values.Add(args[i], args[i + 1]);
        foreach (var key in new[] { "--pid", "--zip", "--app" })
            if (!values.ContainsKey(key)) throw new ArgumentException($"Parameter {key} fehlt.");
        return values;
    }

    private static void ApplyUpdate(string archive, string installDirectory)
    {
        var working = Path.Combine(Path.GetTempPath(), "LigaTipperUpdate-" + Guid.NewGuid().ToString("N"));
        var backup = Path.Combine(working, "backup");
        var extracted = Path.Combine(working, "files");
        Directory.CreateDirectory(backup);
        Directory.CreateDirectory(extracted);

        try
        {
            ZipFile.ExtractToDirectory(archive, extracted, false);
            var updatedFiles = Directory.GetFiles(extracted, "*", SearchOption.AllDirectories);
            if (updatedFiles.Length == 0)
                throw new InvalidDataException("Das Updatearchiv enthält keine Dateien.");

            var moves = new List<(string SourceFile, string TargetFile)>();
            foreach (var sourceFile in updatedFiles)
            {
                var relativePath = Path.GetRelativePath(extracted, sourceFile);
                var targetFile = Path.GetFullPath(Path.Combine(installDirectory, relativePath));
                // The trailing separator stops a sibling such as C:\App2 from passing as inside
                // C:\App.
                var installRoot = installDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!targetFile.StartsWith(installRoot, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Das Archiv enthält einen ungültigen Dateipfad.");
                // The path check runs first, so a bad path aborts the update even for a skipped
                // database file.
                if (IsUserData(relativePath)) continue;
                moves.Add((sourceFile, targetFile));
            }

            var applied = new List<(string TargetFile, string? BackupFile)>();
            try
            {
                foreach (var move in moves)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(move.TargetFile)!);
                    string? backupFile = null;
                    if (File.Exists(move.TargetFile))
                    {
                        backupFile = Path.Combine(backup, Guid.NewGuid().ToString("N"));
                        File.Move(move.TargetFile, backupFile);
                    }

                    // Recorded before the move, so a move that fails midway is still undone by the
                    // rollback.
                    applied.Add((move.TargetFile, backupFile));
                    File.Move(move.SourceFile, move.TargetFile);
                }
            }
            catch
            {
                // Undoes in reverse order, deleting each new file and moving its backup back if
                // one was made.
                foreach (var item in applied.AsEnumerable().Reverse())
                {
                    if (File.Exists(item.TargetFile)) File.Delete(item.TargetFile);
                    if (item.BackupFile is not null && File.Exists(item.BackupFile))
                        File.Move(item.BackupFile, item.TargetFile);
                }
                throw;
            }
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the real result; this also
            // deletes the backups.
            try { Directory.Delete(working, true); } catch { }
        }
    }

    private static bool IsUserData(string relativePath)
    {
        // The SQLite database next to the app (with its journal files) holds the user's game and
        // is never replaced by an update.
        var extension = Path.GetExtension(relativePath);
        // Matches by extension only, e.g. data\game.db-wal gives .db-wal and is kept.
        return extension.Equals(".db", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".db-wal", StringComparison.OrdinalIgnoreCase)
            || extension.Equals(".db-shm", StringComparison.OrdinalIgnoreCase);
    }
}
