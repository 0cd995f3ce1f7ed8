/*
 * The signed file manifest: the envelope the API returns and the file list inside its payload.
 */
namespace RPLauncher;

public sealed record ManifestFile(string Path, long Size, string Sha256);

public sealed record FileManifest(IReadOnlyList<ManifestFile> Files);

public sealed record ManifestEnvelope(string Payload, string Signature);
