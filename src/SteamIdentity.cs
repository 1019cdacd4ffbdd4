/*
 * A Steam account as its 64-bit ID and optional persona name.
 */
namespace PraxisCameraWindows;

public sealed record SteamIdentity(string SteamId64, string? PersonaName);
