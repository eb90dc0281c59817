using System.Text.Json.Serialization;

namespace GtaTrilogyRpc.Core.Discord;

// The activity sent with SET_ACTIVITY, under the field names Discord takes. Records, so that an
// unchanged presence compares equal to the one last sent.
public sealed record DiscordActivity
{
    [JsonPropertyName("details")]
    public string? Details { get; init; }

    [JsonPropertyName("state")]
    public string? State { get; init; }

    [JsonPropertyName("timestamps")]
    public ActivityTimestamps? Timestamps { get; init; }

    [JsonPropertyName("assets")]
    public ActivityAssets? Assets { get; init; }
}

public sealed record ActivityTimestamps
{
    // Unix time in milliseconds.
    [JsonPropertyName("start")]
    public long Start { get; init; }
}

public sealed record ActivityAssets
{
    [JsonPropertyName("large_image")]
    public string? LargeImage { get; init; }

    [JsonPropertyName("large_text")]
    public string? LargeText { get; init; }
}

public sealed class DiscordRpcException(string message) : Exception(message);
