/*
 * JSON shapes for the remote version document, its embedded baseline build, and the locally stored
 * installed-build record, each property bound to a camelCase key.
 */
using System.Text.Json.Serialization;

namespace ValviRix;

public sealed class VersionInfo
{
    [JsonPropertyName("manifestUrl")]
    public string ManifestUrl { get; set; }

    [JsonPropertyName("chunkBaseUrl")]
    public string ChunkBaseUrl { get; set; }

    /// <summary>
    /// UpdateService compares this ordinally with the installed build id to decide whether a delta
    /// update runs.
    /// </summary>
    [JsonPropertyName("requiredBuildId")]
    public string RequiredBuildId { get; set; } = "";

    [JsonPropertyName("notes")]
    public string Notes { get; set; } = "";

    [JsonPropertyName("baseline")]
    public BaselineInfo Baseline { get; set; }
}

public sealed class BaselineInfo
{
    [JsonPropertyName("buildId")]
    public string BuildId { get; set; } = "";

    [JsonPropertyName("zipUrl")]
    public string ZipUrl { get; set; } = "";

    /// <summary>
    /// Compared case-insensitively with the downloaded zip's hex digest; leaving it empty skips
    /// that check.
    /// </summary>
    [JsonPropertyName("zipSha256")]
    public string ZipSha256 { get; set; } = "";

    [JsonPropertyName("zipSize")]
    public long ZipSize { get; set; }

    [JsonPropertyName("manifestUrl")]
    public string ManifestUrl { get; set; } = "";
}

public sealed class InstalledState
{
    [JsonPropertyName("buildId")]
    public string BuildId { get; set; } = "";
}
