using System.Text.Json.Serialization;
using Evretec.LdapHost.Ldap;

namespace Evretec.LdapHost.NativeMessaging;

[JsonSerializable(typeof(HostSuccessResponse))]
[JsonSerializable(typeof(HostErrorResponse))]
[JsonSerializable(typeof(HostDiagnosticEnvironment))]
[JsonSerializable(typeof(HostRequest))]
[JsonSerializable(typeof(GraphUser))]
[JsonSerializable(typeof(GraphMemberOfResponse))]
[JsonSerializable(typeof(Cache.LdapCacheEntry))]
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    WriteIndented = false)]
public partial class HostJsonContext : JsonSerializerContext;

[JsonSerializable(typeof(HostSuccessResponse))]
[JsonSerializable(typeof(HostErrorResponse))]
[JsonSerializable(typeof(HostDiagnosticEnvironment))]
[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    WriteIndented = true)]
public sealed partial class HostJsonContextIndented : JsonSerializerContext;
