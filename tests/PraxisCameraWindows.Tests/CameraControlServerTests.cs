/*
 * Drives CameraControlServer over its real named pipe. A client writes one line and reads one line
 * back, and each test checks both the reply and what the recording handler received.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace PraxisCameraWindows.Tests;

// One server on the real pipe serves the whole class, so no test's client can reach the server
// that an earlier test is still closing; the tests of a class run one at a time.
public class CameraControlServerTests
{
    private static readonly List<CameraControlRequest> Handled = [];

    /// <summary>
    /// Started once for the class with no cancellation, so the server listens until the test
    /// process ends.
    /// </summary>
    static CameraControlServerTests()
    {
        CameraControlServer.Start(request =>
        {
            Handled.Add(request);
            return Task.FromResult(new CameraControlResponse(true, "Camera starting", false, true, request.Session, "Player", "Camera 1", "Connecting"));
        }, CancellationToken.None);
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so each test starts with an empty shared list.
    /// </summary>
    public CameraControlServerTests() => Handled.Clear();

    private static async Task<JsonElement> SendAsync(string line)
    {
        await using var pipe = new NamedPipeClientStream(".", CameraControlServer.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Gives up after five seconds if no server instance is listening.
        await pipe.ConnectAsync(5000);
        using var reader = new StreamReader(pipe, leaveOpen: true);
        await using var writer = new StreamWriter(pipe, leaveOpen: true) { AutoFlush = true };
        await writer.WriteLineAsync(line);
        return JsonDocument.Parse(await reader.ReadLineAsync() ?? "").RootElement;
    }

    [Fact]
    public async Task StartRequestReachesTheHandlerAndItsResponseComesBackWhole()
    {
        // Mixed-case property names still bind, because the server reads with web defaults.
        var response = await SendAsync("""{"Command":"start","SESSION":"ABC123","quality":"720p30"}""");

        Assert.Equal(new CameraControlRequest("start", "ABC123", "720p30"), Assert.Single(Handled));
        // The reply must come back in camelCase, in the record's declaration order.
        Assert.Equal(
            """{"success":true,"message":"Camera starting","publishing":false,"startPending":true,"session":"ABC123","steamAccount":"Player","camera":"Camera 1","status":"Connecting"}""",
            response.GetRawText());
    }

    /// <summary>
    /// Plain text fails to parse, and the JSON line has no command; both are refused before the
    /// handler runs.
    /// </summary>
    [Theory]
    [InlineData("start the camera")]
    [InlineData("""{"session":"ABC123"}""")]
    public async Task LineThatIsNotARequestIsRefusedWithoutReachingTheHandler(string line)
    {
        var response = await SendAsync(line);

        Assert.False(response.GetProperty("success").GetBoolean());
        Assert.StartsWith("Invalid request", response.GetProperty("message").GetString());
        Assert.Empty(Handled);
    }
}
