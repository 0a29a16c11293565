using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SiteToestemming.Core;

/// <summary>
/// One request per connection: the request as one line of UTF-8 JSON, answered by one line of
/// JSON. The service reads and writes with the same JsonOptions.
/// </summary>
public sealed class ControlClient(string pipeName)
{
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// A missing service gives TimeoutException; one that closes without answering gives
    /// IOException; one that does not answer within 60 seconds gives TimeoutException.
    /// </summary>
    public async Task<ControlResponse> SendAsync(ControlRequest request)
    {
        // Identification lets the service read who is calling, not act as that caller.
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous, TokenImpersonationLevel.Identification);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try
        {
            await pipe.ConnectAsync(5000, timeout.Token);
            await pipe.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request, JsonOptions) + "\n"), timeout.Token);
            await pipe.FlushAsync(timeout.Token);
            using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            var line = await reader.ReadLineAsync(timeout.Token)
                ?? throw new IOException("De service heeft de verbinding zonder antwoord gesloten.");
            return JsonSerializer.Deserialize<ControlResponse>(line, JsonOptions)
                ?? throw new IOException("De service gaf een leeg antwoord.");
        }
        catch (OperationCanceledException exception)
        {
            throw new TimeoutException("De service antwoordde niet op tijd.", exception);
        }
        catch (JsonException exception)
        {
            throw new IOException("De service gaf een onleesbaar antwoord.", exception);
        }
    }
}
