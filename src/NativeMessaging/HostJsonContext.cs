using System.Text.Json.Serialization;

namespace Evretec.LdapHost.NativeMessaging;

[JsonSerializable(typeof(HostSuccessResponse))]
[JsonSerializable(typeof(HostErrorResponse))]
[JsonSerializable(typeof(HostDiagnosticEnvironment))]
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
