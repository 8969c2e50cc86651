/*
 * Runs as a command-line host. The first argument selects a one-shot mode; otherwise the host
 * serves framed JSON requests over standard input and output. In loop mode each frame from
 * Codec.ReadMessageAsync goes through HandleRequest, which checks the request and answers getLdap
 * from a per-logon cache unless force is set. Otherwise it calls the provider chain, stores the
 * result in the cache, and returns a serialized envelope that is written back as one frame. The
 * dry-run and warmup modes build the same envelope types without touching the cache. Exit codes
 * are 0 for normal completion, 1 for a fatal exception or framing error, and 2 for an unknown
 * flag.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using Evretec.LdapHost.Ldap;
using Evretec.LdapHost.NativeMessaging;

namespace Evretec.LdapHost;

internal static class Program
{
    /// <summary>
    /// An exception escaping any mode, including the message loop, is printed to stderr and becomes
    /// exit code 1. Nothing is written to stdout here, so in loop mode the peer only sees the
    /// stream close.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        try
        {
            return await DispatchAsync(args).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"evretec-ldap-host fatal: {ex}").ConfigureAwait(false);
            return 1;
        }
    }

    /// <summary>
    /// Mode dispatcher separated from <see cref="Main"/> so tests can drive
    /// each mode without worrying about <c>Console.Exit</c>.
    /// </summary>
    internal static async Task<int> DispatchAsync(string[] args)
    {
        if (args.Length > 0)
        {
            // Only args[0] is examined, and any later arguments are ignored.
            switch (args[0])
            {
                case "--dry-run":
                    return RunDryRun();
                case "--warmup":
                    return RunWarmup();
                case "--help" or "-h" or "/?":
                    return RunHelp();
                default:
                    // A first argument without a leading "--", such as "foo", leaves the switch
                    // and starts the message loop. An argument such as "--foo" returns 2 instead.
                    if (args[0].StartsWith("--", StringComparison.Ordinal))
                    {
                        return UnknownFlag(args[0]);
                    }
                    break;
            }
        }

        return await RunMessageLoopAsync().ConfigureAwait(false);
    }

    private static int UnknownFlag(string flag)
    {
        Console.Error.WriteLine(
            $"evretec-ldap-host: unknown flag '{flag}'. Run --help to see supported flags.");
        return 2;
    }

    private static int RunHelp()
    {
        Console.Out.WriteLine(
            """
            Evretec LDAP native messaging host

            Usage:
              evretec-ldap-host.exe              Start the native messaging stdin/stdout
                                                 loop. Browsers call the host this way; you
                                                 should not need to do this manually.
              evretec-ldap-host.exe --dry-run    Print the LDAP payload for the current
                                                 logged-in user as pretty-printed JSON and
                                                 exit. Use this to verify what the host
                                                 would send to Evretec from this machine.
                                                 No data leaves the box.
              evretec-ldap-host.exe --warmup     Pre-extract the single-file bundle to
                                                 %TEMP% so the first browser handshake is
                                                 fast. The MSI runs this automatically;
                                                 you should not need to.
              evretec-ldap-host.exe --help       Show this message.

            Output shapes:
              {"ok": true,  "source": "ad",       ...} — Real Active Directory query
                                                         succeeded; the payload reflects
                                                         the user's actual department, OU
                                                         hierarchy, and group OUs.
              {"ok": false, "error": "unavailable", ...} — Box is not domain-joined, AD is
                                                            unreachable, or the user has
                                                            none of the readable
                                                            attributes. Production traces
                                                            from this machine will land
                                                            without an "ldap" block.

            Attributes the host reads (allowlisted; nothing else is touched):
              department, distinguishedName (parsed to OU only), memberOf (parsed to
              OU components plus a SHA-256-prefix opaque key; CNs are dropped).
            """);
        return 0;
    }

    /// <summary>
    /// Output is indented JSON written as plain text, not a length-prefixed frame. Both the success
    /// and the "unavailable" envelopes return exit code 0, and the cache is neither read nor
    /// written.
    /// </summary>
    private static int RunDryRun()
    {
        var provider = CreateProvider();
        var result = provider.Fetch();
        if (result is null)
        {
            // No payload. Emit a diagnostic envelope that captures every
            // signal we look at, so a customer hitting "unavailable" can
            // paste back exactly why and we don't have to repro on their
            // machine. The reason is the high-level cause; environment is
            // the underlying machine state for fine-grained debugging.
            var response = new HostErrorResponse
            {
                Error = "unavailable",
                Message = "Active Directory query did not produce a payload.",
                Reason = provider.LastFailureReason,
                Environment = BuildDiagnosticEnvironment(provider.LastWamAccountUpns),
            };
            Console.Out.WriteLine(
                JsonSerializer.Serialize(response, HostJsonContextIndented.Default.HostErrorResponse));
            return 0;
        }

        // TtlSec 3600 matches the value the message loop stores with each cache entry. Id is null
        // because no request exists in this mode.
        var envelope = new HostSuccessResponse
        {
            Id = null,
            Source = result.Source,
            FetchedAt = DateTimeOffset.UtcNow,
            TtlSec = 3600,
            Ldap = result.Payload,
        };
        Console.Out.WriteLine(
            JsonSerializer.Serialize(envelope, HostJsonContextIndented.Default.HostSuccessResponse));
        return 0;
    }

    /// <summary>
    /// Each probe sits in its own try block, so a failing lookup leaves that field null while the
    /// others are still filled. An empty DNS domain is turned into null, so an empty result and a
    /// failed lookup look the same.
    /// </summary>
    private static HostDiagnosticEnvironment BuildDiagnosticEnvironment(
        IReadOnlyList<string>? wamAccountUpns = null)
    {
        string? userName = null;
        string? userDomain = null;
        string? machineName = null;
        string? dnsDomainName = null;

        try { userName = Environment.UserName; } catch { /* swallow — diagnostic-only path */ }
        try { userDomain = Environment.UserDomainName; } catch { /* swallow */ }
        try { machineName = Environment.MachineName; } catch { /* swallow */ }
        try
        {
            dnsDomainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
            if (string.IsNullOrEmpty(dnsDomainName))
            {
                dnsDomainName = null;
            }
        }
        catch { /* swallow */ }

        // With userDomain "CORP" and machineName "PC01" this gives true. With userDomain "pc01"
        // and machineName "PC01" it gives false because the comparison ignores case. A null or
        // empty userDomain always gives false.
        var joined =
            !string.IsNullOrEmpty(userDomain)
            && !string.Equals(userDomain, machineName, StringComparison.OrdinalIgnoreCase);

        return new HostDiagnosticEnvironment
        {
            UserName = userName,
            UserDomainName = userDomain,
            MachineName = machineName,
            AppearsDomainJoined = joined,
            DnsDomainName = dnsDomainName,
            // Emit the per-account WAM UPN list only when WAM handed back
            // at least one account; otherwise the field is left out.
            WamAccounts = wamAccountUpns is { Count: > 0 } ? new List<string>(wamAccountUpns) : null,
        };
    }

    private static int RunWarmup()
    {
        // Force the JIT for all NativeAOT-published code paths by
        // running one full request through the pipeline against a
        // Mock provider. No machine state read, no file written, no
        // disk I/O outside the .NET startup itself.
        var requestBytes = "{\"id\":\"warmup\",\"type\":\"getLdap\",\"force\":false}"u8.ToArray();
        var request = JsonSerializer.Deserialize(requestBytes, HostJsonContext.Default.HostRequest);
        var provider = new MockLdapProvider();
        var result = provider.Fetch();

        // Serialized with the compact HostJsonContext, the same one the message loop uses, rather
        // than the indented context used by dry-run.
        var response = new HostSuccessResponse
        {
            Id = "warmup",
            Source = result.Source,
            FetchedAt = DateTimeOffset.UtcNow,
            TtlSec = 3600,
            Ldap = result.Payload,
        };
        _ = JsonSerializer.SerializeToUtf8Bytes(response, HostJsonContext.Default.HostSuccessResponse);
        return 0;
    }

    /// <summary>
    /// One provider and one cache are created per process and shared by every request on the
    /// connection. The cache may be null if creation failed, and BuildGetLdapResponse checks for
    /// that before reading or writing.
    /// </summary>
    private static async Task<int> RunMessageLoopAsync()
    {
        var provider = CreateProvider();
        var cache = SafeCreateCache();

        await using var stdin = Console.OpenStandardInput();
        await using var stdout = Console.OpenStandardOutput();

        while (true)
        {
            byte[]? request;
            try
            {
                // Only InvalidDataException is handled here. Other stream or cancellation
                // exceptions propagate to Main and end with exit code 1.
                request = await Codec.ReadMessageAsync(stdin).ConfigureAwait(false);
            }
            catch (InvalidDataException ex)
            {
                // The id is null because no request was parsed. If this write itself fails, the
                // exception reaches Main.
                await WriteErrorAsync(stdout, id: null, "framing", ex.Message).ConfigureAwait(false);
                // Framing is unrecoverable on this stream — exit with failure.
                return 1;
            }

            if (request is null)
            {
                // Clean EOF — extension disconnected. Exit cleanly.
                break;
            }

            var response = HandleRequest(request, provider, cache);
            // A response over 64 KB makes WriteMessageAsync throw InvalidOperationException. That
            // is not caught here, so the loop ends through Main with exit code 1.
            await Codec.WriteMessageAsync(stdout, response).ConfigureAwait(false);
        }

        return 0;
    }

    internal static ILdapProvider CreateProvider()
    {
        // FallbackLdapProvider receives the providers in this array order, so reordering the
        // entries changes which source is tried first.
        return new FallbackLdapProvider(new ILdapProvider[]
        {
            // Try sources in order:
            //  1. Domain-joined Windows: real AD query (department, OUs).
            //  2. Non-domain Windows: enumerate WAM accounts and try Entra Graph.
            // Non-Windows hosts skip both — there's no Windows-account surface
            // to enumerate, so the host falls through to the "no data" early
            // return in RunDryRun.
            new ActiveDirectoryLdapProvider(),
            new EntraIdLdapProvider(),
        });
    }

    /// <summary>
    /// Malformed JSON returns bad_request with no id, because nothing was parsed. A missing or
    /// empty type also returns bad_request without the id, even if one was present. Only an unknown
    /// type echoes the request id.
    /// </summary>
    internal static byte[] HandleRequest(byte[] requestBytes, ILdapProvider provider, Cache.LdapCache cache)
    {
        HostRequest? request;
        try
        {
            request = JsonSerializer.Deserialize(requestBytes, HostJsonContext.Default.HostRequest);
        }
        catch (JsonException ex)
        {
            return Serialize(new HostErrorResponse
            {
                Error = "bad_request",
                Message = ex.Message,
            });
        }

        // Deserialize returns null when the body is the JSON literal null. Without this check the
        // request would be dereferenced below.
        if (request is null || string.IsNullOrEmpty(request.Type))
        {
            return Serialize(new HostErrorResponse
            {
                Error = "bad_request",
                Message = "Missing request type.",
            });
        }

        // The comparison is ordinal and case-sensitive, so "GetLdap" gets unknown_type.
        if (!string.Equals(request.Type, "getLdap", StringComparison.Ordinal))
        {
            return Serialize(new HostErrorResponse
            {
                Id = request.Id,
                Error = "unknown_type",
                Message = $"Unsupported request type '{request.Type}'.",
            });
        }

        return BuildGetLdapResponse(request, provider, cache);
    }

    private static byte[] BuildGetLdapResponse(HostRequest request, ILdapProvider provider, Cache.LdapCache cache)
    {
        // The logon id is computed once and used both as the cache lookup key and as the key of
        // the entry written below, so reads and writes for one request agree.
        var logonId = Cache.LdapCache.CurrentLogonId();

        // When force is true the cache read is skipped, but a successful fetch is still written
        // back, which refreshes the entry.
        if (!request.Force && cache is not null)
        {
            var cached = cache.TryRead(logonId);
            if (cached is not null)
            {
                // A cache hit returns the stored FetchedAt and TtlSec rather than the current
                // time, paired with the id of the current request.
                return Serialize(new HostSuccessResponse
                {
                    Id = request.Id,
                    Source = cached.Source,
                    FetchedAt = cached.FetchedAt,
                    TtlSec = cached.TtlSec,
                    Ldap = cached.Ldap,
                });
            }
        }

        LdapResult? result;
        try
        {
            // Any exception from the provider becomes an "internal" error carrying the exception
            // message, and nothing is cached.
            result = provider.Fetch();
        }
        catch (Exception ex)
        {
            return Serialize(new HostErrorResponse
            {
                Id = request.Id,
                Error = "internal",
                Message = ex.Message,
            });
        }

        if (result is null)
        {
            // When no result is produced the cache is not written, so only successful fetches are
            // stored.
            return Serialize(new HostErrorResponse
            {
                Id = request.Id,
                Error = "unavailable",
                Message = "Provider returned no data.",
            });
        }

        // The entry's FetchedAt is reused in the response below, so the client and the cache
        // record the same timestamp.
        var entry = new Cache.LdapCacheEntry
        {
            LogonId = logonId,
            FetchedAt = DateTimeOffset.UtcNow,
            TtlSec = 3600,
            Source = result.Source,
            Ldap = result.Payload,
        };
        try
        {
            // The null-conditional call skips the write when caching was disabled at startup.
            cache?.Write(entry);
        }
        catch (Exception ex)
        {
            // Cache write failures must not break the response path —
            // the user already has data to send, sturdy degradation.
            Console.Error.WriteLine($"evretec-ldap-host: cache write failed: {ex.Message}");
        }

        return Serialize(new HostSuccessResponse
        {
            Id = request.Id,
            Source = result.Source,
            FetchedAt = entry.FetchedAt,
            TtlSec = entry.TtlSec,
            Ldap = result.Payload,
        });
    }

    /// <summary>
    /// Both overloads use the compact source-generated HostJsonContext, so frames carry no
    /// indentation.
    /// </summary>
    private static byte[] Serialize(HostSuccessResponse response)
    {
        return JsonSerializer.SerializeToUtf8Bytes(response, HostJsonContext.Default.HostSuccessResponse);
    }

    private static byte[] Serialize(HostErrorResponse response)
    {
        return JsonSerializer.SerializeToUtf8Bytes(response, HostJsonContext.Default.HostErrorResponse);
    }

    /// <summary>
    /// Builds an error envelope and sends it as a single frame. The same 64 KB outbound limit
    /// applies to this write.
    /// </summary>
    private static async Task WriteErrorAsync(Stream stdout, string? id, string error, string message)
    {
        var bytes = Serialize(new HostErrorResponse
        {
            Id = id,
            Error = error,
            Message = message,
        });
        await Codec.WriteMessageAsync(stdout, bytes).ConfigureAwait(false);
    }

    /// <summary>
    /// Any exception from CreateDefault disables caching for the rest of the process. The loop then
    /// passes null, and every getLdap request reaching BuildGetLdapResponse calls the provider.
    /// </summary>
    private static Cache.LdapCache? SafeCreateCache()
    {
        try
        {
            return Cache.LdapCache.CreateDefault();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"evretec-ldap-host: cache disabled: {ex.Message}");
            return null;
        }
    }
}
