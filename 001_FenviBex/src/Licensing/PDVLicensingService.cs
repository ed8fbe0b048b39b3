/*
 * Maps the licensing server's JSON reply onto lower-case member names. Absent strings stay empty
 * rather than null, and a missing slot stays null.
 */
using System.Text.Json.Serialization;

namespace FenviBex.Licensing;

public sealed class PdvLicenseResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; set; }
    [JsonPropertyName("enforced")]
    public bool Enforced { get; set; }
    [JsonPropertyName("slot")]
    public int? Slot { get; set; }
    [JsonPropertyName("status")]
    public string Status { get; set; } = "";
    [JsonPropertyName("key")]
    public string Key { get; set; } = "";
    [JsonPropertyName("serverDate")]
    public string ServerDate { get; set; } = "";
    [JsonPropertyName("message")]
    public string Message { get; set; } = "";
}
