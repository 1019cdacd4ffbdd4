/*
 * A control-pipe command with its optional session code and quality.
 */
namespace PraxisCameraWindows;

public sealed record CameraControlRequest(string Command, string? Session = null, string? Quality = null);
