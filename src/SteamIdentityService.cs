/*
 * Finds the signed-in Steam account. DetectActiveUser reads the active account ID and the Steam
 * folder from the current user's registry and hands both to Detect. Detect turns a nonzero ID into
 * a 64-bit ID string and, when a folder is known, looks up that account's persona name in
 * config/loginusers.vdf. The file is scanned token by token with a regular expression, not parsed
 * into a tree.
 */
using System.IO;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace PraxisCameraWindows;

public static class SteamIdentityService
{
    private const long SteamId64Base = 76561197960265728;

    // A KeyValues token: a quoted string with backslash escapes, or a brace.
    private static readonly Regex VdfToken = new(@"""((?:[^""\\]|\\.)*)""|[{}]");

    [SupportedOSPlatform("windows")]
    public static SteamIdentity? DetectActiveUser()
    {
        // A missing value yields the default 0 and a missing key yields null, and both end as 0. A
        // DWORD above int.MaxValue arrives as a negative int, and the uint cast below restores its
        // value.
        var accountId = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam\ActiveProcess", "ActiveUser", 0) as int? ?? 0;
        var steamPath = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string;
        return Detect((uint)accountId, steamPath);
    }

    // The part below the registry, kept apart so it runs without one.
    public static SteamIdentity? Detect(uint accountId, string? steamPath)
    {
        if (accountId == 0)
            return null;
        // For example, account 42 gives 76561197960265728 + 42 = 76561197960265770.
        var steamId64 = (SteamId64Base + accountId).ToString();
        return new SteamIdentity(steamId64, steamPath is null ? null : ReadPersonaName(steamPath, steamId64));
    }

    private static string? ReadPersonaName(string steamPath, string steamId64)
    {
        var file = Path.Combine(steamPath, "config", "loginusers.vdf");
        if (!File.Exists(file))
            return null;
        // Walks "users" { "<SteamId64>" { "PersonaName" "..." } }, keeping the path of open blocks;
        // KeyValues keys are case-insensitive.
        var path = new List<string>();
        string? key = null;
        foreach (Match token in VdfToken.Matches(File.ReadAllText(file)))
        {
            if (token.Value == "{")
            {
                // A brace with no pending key opens an unnamed block.
                path.Add(key ?? "");
                key = null;
            }
            else if (token.Value == "}")
            {
                if (path.Count > 0)
                    path.RemoveAt(path.Count - 1);
                key = null;
            }
            else if (key is null)
            {
                key = Unescape(token);
            }
            else
            {
                // Only a value directly inside users/<this ID> counts. The ID is compared exactly,
                // the two names ignore case, and the first match wins.
                if (path.Count == 2 && path[0].Equals("users", StringComparison.OrdinalIgnoreCase) &&
                    path[1] == steamId64 && key.Equals("PersonaName", StringComparison.OrdinalIgnoreCase))
                    return Unescape(token);
                key = null;
            }
        }
        return null;
    }

    /// <summary>
    /// Each backslash is dropped and the character after it is kept, so \"Two\" becomes "Two".
    /// </summary>
    private static string Unescape(Match token) => Regex.Replace(token.Groups[1].Value, @"\\(.)", "$1");
}
