using System.Collections.Generic;
using System.Text.Json;

namespace DeltaCommon;

/// <summary>
/// A file, described as an ordered list of chunks with their hashes.
/// </summary>
public sealed class FileEntry
{
    /// <summary>
    /// Size of the whole file in bytes, which should equal the sum of the chunk sizes.
    /// </summary>
    public long Size { get; set; }
    /// <summary>Path of the file within the build.</summary>
    public string Path { get; set; } = "";
    /// <summary>SHA-256 of the whole file.</summary>
    public string Sha256 { get; set; } = "";
    /// <summary>
    /// The order matters: the chunks are joined in list order to rebuild the file.
    /// </summary>
    public List<ChunkRef> Chunks { get; set; } = new();
}

/// <summary>One chunk of a file: its size and hash.</summary>
public sealed class ChunkRef
{
    /// <summary>
    /// The size of this chunk.
    /// </summary>
    public int S { get; set; }
    /// <summary>
    /// The hash of this chunk.
    /// </summary>
    public string H { get; set; } = "";
}

public sealed class BuildManifest
{
    public string BuildId { get; set; } = "";
    public List<FileEntry> Files { get; set; } = new();
    /// <summary>
    /// Camel-case names, so FileEntry.Sha256 is written as "sha256" and ChunkRef.S is written as
    /// "s".
    /// </summary>
    public static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };
}
