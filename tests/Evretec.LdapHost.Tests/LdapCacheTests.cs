using Evretec.LdapHost.Cache;
using Evretec.LdapHost.Ldap;

namespace Evretec.LdapHost.Tests;

public sealed class LdapCacheTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private static LdapCacheEntry Entry(string logonId, DateTimeOffset fetchedAt) => new()
    {
        LogonId = logonId,
        FetchedAt = fetchedAt,
        TtlSec = 3600,
        Source = "ad",
        Ldap = new LdapPayload { Department = "Sales" },
    };

    [Fact]
    public void StaleForeignOrCorruptEntries_AreMisses()
    {
        var path = Path.Combine(_dir, "cache.json");
        var cache = new LdapCache(path);
        Assert.Null(cache.TryRead("me"));

        // At 3500 seconds old the entry is within the 3600-second TTL and is a hit; at 3601
        // seconds it is a miss.
        cache.Write(Entry("me", DateTimeOffset.UtcNow.AddSeconds(-3500)));
        Assert.Equal("Sales", cache.TryRead("me")!.Ldap.Department);
        // Entries are keyed by logon id, so another id misses.
        Assert.Null(cache.TryRead("someone else"));

        cache.Write(Entry("me", DateTimeOffset.UtcNow.AddSeconds(-3601)));
        Assert.Null(cache.TryRead("me"));

        // Truncated JSON reads as a miss rather than throwing.
        File.WriteAllText(path, "{\"logonId\":\"me\",");
        Assert.Null(cache.TryRead("me"));
    }
}
