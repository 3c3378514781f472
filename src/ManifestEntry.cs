/*
 * Holds one manifest record as four public fields: checksum, size, relative path and keep flag.
 */

/// <summary>One manifest line: crc + size + relative path, plus a keep flag.</summary>
internal sealed class ManifestEntry
{
    public uint Crc;
    public long Size;
    public string Path;
    public bool Keep;
}
