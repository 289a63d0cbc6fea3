using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace ZN_Drops_Launcher;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(List<Drop>))]
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(HashSet<string>))]
internal partial class AppJsonContext : JsonSerializerContext {
}
