namespace PraxisCameraWindows;

// A video input as the camera page lists it; the camera list binds to both properties.
public sealed record CameraDevice(string DeviceId, string Label);
