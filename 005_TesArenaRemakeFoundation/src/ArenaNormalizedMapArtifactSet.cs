using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// Represents an immutable set of normalized map artifacts:
/// the output directory and the SHA-256 hash of each file by filename.
/// </summary>
public sealed record ArenaNormalizedMapArtifactSet(
  string OutputDirectory,
  IReadOnlyDictionary<string, string> Sha256ByFilename);
