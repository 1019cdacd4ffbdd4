/*
 * Keeps the running executable current from the portal. PrepareAsync asks the portal for its
 * latest version, downloads a newer one into local app data and checks its SHA-256. Install swaps
 * that file in for the running executable and keeps the old one beside it with a .previous suffix,
 * putting it back if the copy or restart fails. ConfirmHealthy deletes that backup, and CanInstall
 * tells in advance whether the executable's folder can be written.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace PraxisCameraWindows;

public static class UpdateService
{
    private static readonly Version CurrentVersion = typeof(UpdateService).Assembly.GetName().Version!;

    public static string CurrentVersionText => CurrentVersion.ToString(3);

    // The one place the portal address is read; PRAXIS_CAMERA_PORTAL points the app at another
    // portal, such as stubs/portal.
    public static string PortalUrl =>
        Environment.GetEnvironmentVariable("PRAXIS_CAMERA_PORTAL") is { Length: > 0 } url
            ? url.TrimEnd('/')
            : "https://camera-portal.example";

    private static string BackupPath(string executable) => executable + ".previous";

    public static async Task<PreparedUpdate?> PrepareAsync(CancellationToken token)
    {
        using var http = new HttpClient();
        // {"version": "1.2.0", "url": "...", "sha256": "..."}
        var latest = await http.GetFromJsonAsync<JsonElement>(PortalUrl + "/api/camera/windows/latest", token);
        // Versions compare numerically, so 1.10.0 is newer than 1.9.0. A missing field throws.
        var version = Version.Parse(latest.GetProperty("version").GetString()!);
        // Compared on three parts, as CurrentVersionText shows it.
        if (version <= Version.Parse(CurrentVersionText))
            return null;

        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Praxis Camera");
        Directory.CreateDirectory(directory);
        // File.Create overwrites an earlier download of the same version.
        var file = Path.Combine(directory, "PraxisCamera-" + version + ".exe");
        try
        {
            // The url is resolved against the portal address plus a slash, so a relative path
            // lands under the portal and an absolute one is used as is.
            await using (var download = await http.GetStreamAsync(new Uri(new Uri(PortalUrl + "/"), latest.GetProperty("url").GetString()), token))
            await using (var target = File.Create(file))
                await download.CopyToAsync(target, token);
            // The hash reads the file back from disk. This stream closes as the try block is left,
            // before the catch below deletes the file.
            await using var written = File.OpenRead(file);
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(written, token));
            if (!hash.Equals(latest.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The download of " + version + " does not match its SHA-256.");
        }
        catch
        {
            // Any failure, including cancellation or a hash mismatch, removes the partial or bad
            // file before the exception goes on.
            File.Delete(file);
            throw;
        }
        return new PreparedUpdate(version.ToString(), file);
    }

    public static bool CanInstall()
    {
        var directory = Path.GetDirectoryName(Environment.ProcessPath);
        if (directory is null)
            return false;
        try
        {
            // Creating a randomly named file that is deleted on close shows the folder is writable
            // without leaving anything behind.
            using (File.Create(Path.Combine(directory, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool Install(PreparedUpdate update, IReadOnlyList<string>? arguments, out string failure)
    {
        var executable = Environment.ProcessPath;
        if (executable is null)
        {
            failure = "The running executable is unknown.";
            return false;
        }
        var backup = BackupPath(executable);
        try
        {
            // A running executable can be renamed but not overwritten, so it moves aside first.
            File.Move(executable, backup, overwrite: true);
        }
        catch (Exception exception)
        {
            failure = exception.Message;
            return false;
        }
        try
        {
            // File.Copy does not overwrite, which works here because the executable's path was
            // just vacated.
            File.Copy(update.FilePath, executable);
            // Null arguments swap the files without starting the new executable.
            if (arguments is not null)
                Process.Start(executable, arguments).Dispose();
        }
        catch (Exception exception)
        {
            // Restoring with overwrite also removes a copy that succeeded before the start failed.
            File.Move(backup, executable, overwrite: true);
            failure = exception.Message;
            return false;
        }
        File.Delete(update.FilePath);
        failure = "";
        return true;
    }

    public static void ConfirmHealthy()
    {
        // The backup stays until this runs, and a missing backup is no error.
        if (Environment.ProcessPath is { } executable)
            File.Delete(BackupPath(executable));
    }
}
