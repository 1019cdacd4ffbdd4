/*
 * Each test writes update files into a temporary folder, starts the Node portal stub on it, points
 * PortalUrl at the stub and calls PrepareAsync. Dispose kills the stub's process tree and deletes
 * the folder.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace PraxisCameraWindows.Tests;

// Runs against stubs/portal, started on a folder of update files that each test writes.
public class UpdateServiceTests : IDisposable
{
    private readonly string _updates = Directory.CreateTempSubdirectory().FullName;
    private Process? _portal;

    public void Dispose()
    {
        _portal?.Kill(true);
        _portal?.Dispose();
        Directory.Delete(_updates, true);
    }

    private void StartPortal([CallerFilePath] string testFile = "")
    {
        // The stub is found relative to this source file's path as the compiler records it.
        var server = Path.Combine(Path.GetDirectoryName(testFile)!, "..", "..", "stubs", "portal", "server.js");
        _portal = Process.Start(new ProcessStartInfo("node", [server, "--port", "0", "--updates", _updates]) { RedirectStandardOutput = true })!;
        // The stub's first line names the port it took.
        var listening = _portal.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The portal stub did not start.");
        // The URL starts at the first "http" in that line. It is set for the whole process, and
        // PortalUrl reads it on each call.
        Environment.SetEnvironmentVariable("PRAXIS_CAMERA_PORTAL", listening[(listening.IndexOf("http", StringComparison.Ordinal))..]);
    }

    [Fact]
    public async Task NewerVersionComesDownWithItsVersionAndExactBytes()
    {
        var bytes = new byte[70_000];
        Random.Shared.NextBytes(bytes);
        // 1.10.0 must win over 1.9.0, which string order would reverse. The test also needs the
        // assembly's own version to be below 1.10.0.
        File.WriteAllBytes(Path.Combine(_updates, "PraxisCamera-1.10.0.exe"), bytes);
        File.WriteAllBytes(Path.Combine(_updates, "PraxisCamera-1.9.0.exe"), [1, 2, 3]);
        StartPortal();

        var update = await UpdateService.PrepareAsync(CancellationToken.None);

        Assert.NotNull(update);
        Assert.Equal("1.10.0", update.Version);
        Assert.Equal(bytes, File.ReadAllBytes(update.FilePath));
        // The download lands in local app data, outside the temporary folder, so it is removed
        // here.
        File.Delete(update.FilePath);
    }

    [Fact]
    public async Task VersionThatIsNotNewerGivesNull()
    {
        File.WriteAllBytes(Path.Combine(_updates, "PraxisCamera-" + UpdateService.CurrentVersionText + ".exe"), [1, 2, 3]);
        StartPortal();

        Assert.Null(await UpdateService.PrepareAsync(CancellationToken.None));
    }
}
