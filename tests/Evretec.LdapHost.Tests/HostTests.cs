using System.Text;
using System.Text.Json;
using Evretec.LdapHost.Cache;
using Evretec.LdapHost.Ldap;

namespace Evretec.LdapHost.Tests;

/// <summary>Tests that swap the console or the process environment run one at a time.</summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProcessStateCollection
{
    public const string Name = "Console and environment";
}

/// <summary>A provider whose Fetch runs the given function and counts its calls.</summary>
internal sealed class FuncProvider(Func<LdapResult?> fetch, string? reason = null) : ILdapProvider
{
    public int Calls { get; private set; }
    public string? LastFailureReason => reason;
    public IReadOnlyList<string> LastWamAccountUpns => Array.Empty<string>();

    public LdapResult? Fetch()
    {
        Calls++;
        return fetch();
    }
}

public sealed class HandleRequestTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so each test has its own temporary folder and cache
    /// file.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
    private readonly LdapCache _cache;

    public HandleRequestTests() => _cache = new LdapCache(Path.Combine(_dir, "cache.json"));

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private JsonElement Handle(string request, ILdapProvider provider) =>
        JsonDocument.Parse(Program.HandleRequest(Encoding.UTF8.GetBytes(request), provider, _cache)).RootElement;

    [Fact]
    public void GetLdap_StoresFreshFetch_ReplaysItFromCache_AndForceFetchesAnew()
    {
        var provider = new MockLdapProvider();

        var fresh = Handle("""{"id":"1","type":"getLdap"}""", provider);
        Assert.True(fresh.GetProperty("ok").GetBoolean());
        Assert.Equal("1", fresh.GetProperty("id").GetString());
        Assert.Equal("mock", fresh.GetProperty("source").GetString());
        Assert.Equal(3600, fresh.GetProperty("ttlSec").GetInt32());
        Assert.Equal("Engineering", fresh.GetProperty("ldap").GetProperty("department").GetString());
        var fetchedAt = fresh.GetProperty("fetchedAt").GetDateTimeOffset();
        // The fresh result is stored under the current logon id with the same fetchedAt.
        Assert.Equal(fetchedAt, _cache.TryRead(LdapCache.CurrentLogonId())!.FetchedAt);

        // The provider is the same, but the answer comes from the cache: fetchedAt and payload
        // repeat, while the id is taken from the new request.
        var cached = Handle("""{"id":"2","type":"getLdap"}""", provider);
        Assert.Equal("2", cached.GetProperty("id").GetString());
        Assert.Equal(fetchedAt, cached.GetProperty("fetchedAt").GetDateTimeOffset());
        Assert.Equal(
            fresh.GetProperty("ldap").GetRawText(), cached.GetProperty("ldap").GetRawText());

        // force skips the cache read and replaces the stored entry with the new fetch.
        var forced = Handle("""{"id":"3","type":"getLdap","force":true}""", provider);
        var refetchedAt = forced.GetProperty("fetchedAt").GetDateTimeOffset();
        Assert.True(refetchedAt > fetchedAt);
        Assert.Equal(refetchedAt, _cache.TryRead(LdapCache.CurrentLogonId())!.FetchedAt);
    }

    /// <summary>
    /// Unparseable JSON, a missing type and a JSON null give bad_request with no id. type is
    /// matched case-sensitively, so GetLdap is unknown_type and its id is echoed.
    /// </summary>
    [Theory]
    [InlineData("{not json", "bad_request", null)]
    [InlineData("""{"id":"7"}""", "bad_request", null)]
    [InlineData("null", "bad_request", null)]
    [InlineData("""{"id":"7","type":"GetLdap"}""", "unknown_type", "7")]
    public void MalformedRequests_GetErrorEnvelopes(string request, string error, string? id)
    {
        // This provider throws if reached, so Calls staying 0 shows that rejected requests never
        // touch it.
        var provider = new FuncProvider(() => throw new InvalidOperationException("not reached"));

        var response = Handle(request, provider);

        Assert.False(response.GetProperty("ok").GetBoolean());
        Assert.Equal(error, response.GetProperty("error").GetString());
        Assert.Equal(id, response.TryGetProperty("id", out var echoed) ? echoed.GetString() : null);
        Assert.Equal(0, provider.Calls);
    }

    [Fact]
    public void ProviderWithoutData_IsUnavailable_AndNothingIsCached()
    {
        var response = Handle("""{"id":"4","type":"getLdap"}""", new FuncProvider(() => null));

        Assert.Equal("unavailable", response.GetProperty("error").GetString());
        Assert.Equal("4", response.GetProperty("id").GetString());
        // A null result leaves no cache file behind.
        Assert.False(File.Exists(Path.Combine(_dir, "cache.json")));
    }

    [Fact]
    public void ProviderThatThrows_IsInternal()
    {
        var response = Handle(
            """{"id":"5","type":"getLdap"}""",
            new FuncProvider(() => throw new InvalidOperationException("directory exploded")));

        Assert.Equal("internal", response.GetProperty("error").GetString());
        Assert.Equal("5", response.GetProperty("id").GetString());
        // The exception's message is passed through into the envelope.
        Assert.Equal("directory exploded", response.GetProperty("message").GetString());
    }
}

[Collection(ProcessStateCollection.Name)]
public sealed class DispatchTests
{
    internal static async Task<(int Code, string Out, string Err)> DispatchAsync(params string[] args)
    {
        // Console writers are process-wide, so the finally restores them even when dispatch
        // throws.
        var (stdout, stderr) = (Console.Out, Console.Error);
        var (capturedOut, capturedErr) = (new StringWriter(), new StringWriter());
        Console.SetOut(capturedOut);
        Console.SetError(capturedErr);
        try
        {
            return (await Program.DispatchAsync(args), capturedOut.ToString(), capturedErr.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    [Fact]
    public async Task Help_PrintsUsage()
    {
        var (code, output, _) = await DispatchAsync("--help");

        Assert.Equal(0, code);
        Assert.Contains("Usage:", output);
        Assert.Contains("--dry-run", output);
    }

    [Fact]
    public async Task Warmup_PrintsNothing()
    {
        var (code, output, errors) = await DispatchAsync("--warmup");

        Assert.Equal(0, code);
        Assert.Equal("", output);
        Assert.Equal("", errors);
    }

    [Fact]
    public async Task UnknownFlag_ExitsWithTwo()
    {
        var (code, output, errors) = await DispatchAsync("--bogus");

        // Usage errors exit with 2 and write only to stderr.
        Assert.Equal(2, code);
        Assert.Equal("", output);
        Assert.Contains("unknown flag '--bogus'", errors);
    }

    [Fact]
    public async Task DryRun_WithoutDirectory_PrintsTheUnavailableDiagnostic()
    {
        // With no directory named, dry-run still exits 0 and prints the unavailable envelope with
        // a reason.
        Environment.SetEnvironmentVariable("LDAP_HOST_DIRECTORY", null);

        var (code, output, _) = await DispatchAsync("--dry-run");

        Assert.Equal(0, code);
        var envelope = JsonDocument.Parse(output).RootElement;
        Assert.False(envelope.GetProperty("ok").GetBoolean());
        Assert.Equal("unavailable", envelope.GetProperty("error").GetString());
        Assert.False(string.IsNullOrEmpty(envelope.GetProperty("reason").GetString()));
        Assert.Equal(Environment.UserName, envelope.GetProperty("environment").GetProperty("userName").GetString());
    }

    [Fact]
    public async Task DryRun_WithDirectory_PrintsTheUsersPayload()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // This class has no Dispose, so the finally clears the variable and deletes the folder.
        Environment.SetEnvironmentVariable("LDAP_HOST_DIRECTORY", ActiveDirectoryLdapProviderTests.WriteDirectory(
            dir, "department: Engineering", $"memberOf: {ActiveDirectoryLdapProviderTests.VpnDn}"));
        try
        {
            var (code, output, _) = await DispatchAsync("--dry-run");

            Assert.Equal(0, code);
            var envelope = JsonDocument.Parse(output).RootElement;
            Assert.True(envelope.GetProperty("ok").GetBoolean());
            Assert.Equal("ad", envelope.GetProperty("source").GetString());
            Assert.Equal("Engineering", envelope.GetProperty("ldap").GetProperty("department").GetString());
            // Only one memberOf line is given, so there is exactly one group.
            Assert.Equal(1, envelope.GetProperty("ldap").GetProperty("groups").GetArrayLength());
        }
        finally
        {
            Environment.SetEnvironmentVariable("LDAP_HOST_DIRECTORY", null);
            Directory.Delete(dir, recursive: true);
        }
    }
}
