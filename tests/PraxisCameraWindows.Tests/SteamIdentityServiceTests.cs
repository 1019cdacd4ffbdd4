/*
 * Checks Detect against a loginusers.vdf written into a fresh temporary Steam folder for each
 * test, which Dispose deletes again.
 */
namespace PraxisCameraWindows.Tests;

public class SteamIdentityServiceTests : IDisposable
{
    private readonly string _steamPath = Directory.CreateTempSubdirectory().FullName;

    public SteamIdentityServiceTests()
    {
        // Two accounts, the second signed in; the braces and escapes in the names are data, not blocks.
        Directory.CreateDirectory(Path.Combine(_steamPath, "config"));
        File.WriteAllText(Path.Combine(_steamPath, "config", "loginusers.vdf"), """
            "users"
            {
            	"76561197960265729"
            	{
            		"AccountName"		"first"
            		"PersonaName"		"First {one}"
            	}
            	"76561197960265770"
            	{
            		"AccountName"		"second"
            		"personaname"		"Second \"Two\""
            		"MostRecent"		"1"
            	}
            }
            """);
    }

    public void Dispose() => Directory.Delete(_steamPath, true);

    [Fact]
    public void SignedInAccountComesBackWithItsOwnPersona()
    {
        // Account 42 plus the base gives 76561197960265770, the second entry. Its lowercase
        // personaname key still matches, and its escaped quotes come back unescaped.
        var identity = SteamIdentityService.Detect(42, _steamPath);

        Assert.Equal(new SteamIdentity("76561197960265770", "Second \"Two\""), identity);
    }

    [Fact]
    public void AccountMissingFromTheFileOrAMissingFileLeavesThePersonaNull()
    {
        // 1000 gives 76561197960266728, which is absent from the file. 1 gives the first entry's
        // ID, but the folder path does not exist.
        Assert.Equal(new SteamIdentity("76561197960266728", null), SteamIdentityService.Detect(1000, _steamPath));
        Assert.Equal(new SteamIdentity("76561197960265729", null), SteamIdentityService.Detect(1, Path.Combine(_steamPath, "missing")));
    }

    [Fact]
    public void AccountIdZeroMeansNobodyIsSignedIn()
    {
        // Zero returns before the file is read.
        Assert.Null(SteamIdentityService.Detect(0, _steamPath));
    }
}
