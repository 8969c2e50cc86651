using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Evretec.LdapHost.NativeMessaging;

namespace Evretec.LdapHost.Tests;

/// <summary>
/// Launches the built host the way a browser does: frames on stdin, frames back on stdout.
/// </summary>
public sealed class MessageLoopTests : IDisposable
{
    private readonly string _dataHome = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dataHome, recursive: true);

    private async Task<(int Code, List<JsonElement> Responses)> LaunchAsync(params string[] requests)
    {
        // The host is started through dotnet with an extension origin as the argument, as a
        // browser would launch it.
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "evretec-ldap-host.dll"), "chrome-extension://example/" },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            // Keeps the cache file out of the user's own data folder.
            Environment =
            {
                ["XDG_DATA_HOME"] = _dataHome,
                ["LDAP_HOST_DIRECTORY"] = ActiveDirectoryLdapProviderTests.WriteDirectory(
                    _dataHome, "department: Engineering"),
            },
        };
        using var host = Process.Start(start)!;
        // stderr is drained concurrently so a full stderr pipe cannot stall the host.
        var stderr = host.StandardError.ReadToEndAsync();
        foreach (var request in requests)
        {
            await Codec.WriteMessageAsync(host.StandardInput.BaseStream, Encoding.UTF8.GetBytes(request));
        }
        // Closing stdin gives the host a clean EOF, which ends its loop and closes stdout so the
        // read loop below finishes.
        host.StandardInput.Close();

        var responses = new List<JsonElement>();
        while (await Codec.ReadMessageAsync(host.StandardOutput.BaseStream) is { } frame)
        {
            responses.Add(JsonDocument.Parse(frame).RootElement);
        }
        await host.WaitForExitAsync();
        await stderr;
        return (host.ExitCode, responses);
    }

    [Fact]
    public async Task GetLdap_IsAnsweredFromTheDirectory_ThenFromTheCacheInTheNextLaunch()
    {
        var (code, responses) = await LaunchAsync("""{"id":"1","type":"getLdap"}""", """{"id":"2","type":"ping"}""");

        Assert.Equal(0, code);
        Assert.Equal(2, responses.Count);
        Assert.Equal("1", responses[0].GetProperty("id").GetString());
        Assert.Equal("ad", responses[0].GetProperty("source").GetString());
        // An unknown type gets an error response and the loop keeps serving.
        Assert.Equal("unknown_type", responses[1].GetProperty("error").GetString());

        // The second launch shares _dataHome, so an equal fetchedAt shows the answer came from the
        // cache file.
        var (_, next) = await LaunchAsync("""{"id":"3","type":"getLdap"}""");

        Assert.Equal("3", Assert.Single(next).GetProperty("id").GetString());
        Assert.Equal(
            responses[0].GetProperty("fetchedAt").GetDateTimeOffset(),
            next[0].GetProperty("fetchedAt").GetDateTimeOffset());
    }
}
