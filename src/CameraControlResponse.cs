/*
 * The reply serialized back over the control pipe, one JSON line per request.
 */
namespace PraxisCameraWindows;

public sealed record CameraControlResponse(
    bool Success,
    string Message,
    bool Publishing,
    bool StartPending,
    string? Session,
    string? SteamAccount,
    string? Camera,
    string? Status);
