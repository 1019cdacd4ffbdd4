using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace PraxisCameraWindows;

public static class CameraControlServer
{
    public const string PipeName = "PraxisCamera.Control";

    // Web defaults: property names in any case on the way in, camelCase on the way out.
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static void Start(Func<CameraControlRequest, Task<CameraControlResponse>> handler, CancellationToken token)
    {
        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                try
                {
                    await pipe.WaitForConnectionAsync(token);
                    // Served apart, so the next instance already listens while this client is answered.
                    _ = ServeAsync(pipe, handler, token);
                }
                catch (Exception)
                {
                    await pipe.DisposeAsync();
                }
            }
        }, CancellationToken.None);
    }

    private static async Task ServeAsync(NamedPipeServerStream pipe, Func<CameraControlRequest, Task<CameraControlResponse>> handler, CancellationToken token)
    {
        // A failed connection ends only this client, and nothing here throws into the window.
        try
        {
            await using (pipe)
                await AnswerAsync(pipe, handler, token);
        }
        catch (Exception)
        {
        }
    }

    private static async Task AnswerAsync(Stream pipe, Func<CameraControlRequest, Task<CameraControlResponse>> handler, CancellationToken token)
    {
        using var reader = new StreamReader(pipe, leaveOpen: true);
        await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        var line = await reader.ReadLineAsync(token) ?? "";
        CameraControlRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<CameraControlRequest>(line, JsonOptions);
        }
        catch (JsonException exception)
        {
            await writer.WriteLineAsync(Refusal("Invalid request: " + exception.Message));
            return;
        }
        if (string.IsNullOrWhiteSpace(request?.Command))
        {
            await writer.WriteLineAsync(Refusal("Invalid request: no command given"));
            return;
        }
        var response = await handler(request);
        await writer.WriteLineAsync(JsonSerializer.Serialize(response, JsonOptions));
    }

    // The window's state is not asked for a request that never reaches it.
    private static string Refusal(string message) =>
        JsonSerializer.Serialize(new { Success = false, Message = message }, JsonOptions);
}
