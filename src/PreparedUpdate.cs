namespace PraxisCameraWindows;

// A downloaded and verified update, waiting to replace the running executable.
public sealed record PreparedUpdate(string Version, string FilePath);
