using System.Runtime.CompilerServices;

namespace PraxisCameraWindows.Tests;

public class WebAssetServiceTests
{
    [Fact]
    public void EnsureExtractedWritesTheEmbeddedCameraPage()
    {
        // Emptied first, since an earlier run of the same version leaves its files in place.
        Directory.Delete(WebAssetService.EnsureExtracted(), true);

        var folder = WebAssetService.EnsureExtracted();

        Assert.Equal(File.ReadAllText(SourcePage()), File.ReadAllText(Path.Combine(folder, "camera.html")));
    }

    private static string SourcePage([CallerFilePath] string testFile = "") =>
        Path.Combine(Path.GetDirectoryName(testFile)!, "..", "..", "src", "web", "camera.html");
}
