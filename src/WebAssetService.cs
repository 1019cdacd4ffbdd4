using System.IO;

namespace PraxisCameraWindows;

public static class WebAssetService
{
    // The build file embeds src/web/ under these names.
    private const string ResourcePrefix = "web/";

    public static string EnsureExtracted()
    {
        // One folder a version, so an update never serves the page of the version before it.
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Praxis Camera", "web", UpdateService.CurrentVersionText);
        var assembly = typeof(WebAssetService).Assembly;
        foreach (var name in assembly.GetManifestResourceNames().Where(name => name.StartsWith(ResourcePrefix)))
        {
            var path = Path.Combine(folder, name[ResourcePrefix.Length..]);
            if (File.Exists(path))
                continue;
            Directory.CreateDirectory(folder);
            using var resource = assembly.GetManifestResourceStream(name)!;
            using var file = File.Create(path);
            resource.CopyTo(file);
        }
        return folder;
    }
}
