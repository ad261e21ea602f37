/*
 * The JSON writer for webhook payloads. The payloads are anonymous objects that name the event
 * "event_", because event is a C# keyword; it is written under the key "event". Every other
 * member keeps its name.
 */
using System.Text.Json;

namespace HelixPhone;

public sealed class AppJson : JsonNamingPolicy
{
    public static AppJson Data { get; } = new();

    private static readonly JsonSerializerOptions Options = new() { PropertyNamingPolicy = Data };

    public override string ConvertName(string name) => name == "event_" ? "event" : name;

    public string Serialize(object value) => JsonSerializer.Serialize(value, Options);
}
