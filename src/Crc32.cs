/*
 * Computes the standard CRC-32, either in chunks through Update or for a whole file. Update runs
 * each byte through a 256-entry table built once, and Value applies the final XOR without changing
 * the state, so more data can still follow.
 */
using System.IO;

// CRC-32 with the reflected polynomial 0xEDB88320.
sealed class Crc32
{
    static readonly uint[] Table = MakeTable();

    uint crc = 0xFFFFFFFFu;

    static uint[] MakeTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int bit = 0; bit < 8; bit++)
                c = (c & 1u) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[i] = c;
        }
        return table;
    }

    public void Update(byte[] data, int offset, int count)
    {
        uint c = crc;
        for (int i = offset; i < offset + count; i++)
            c = Table[(c ^ data[i]) & 0xFFu] ^ (c >> 8);
        crc = c;
    }

    public uint Value
    {
        // With no input at all, the value is 0xFFFFFFFF ^ 0xFFFFFFFF, which is 0.
        get { return crc ^ 0xFFFFFFFFu; }
    }

    public static uint OfFile(string path)
    {
        var sum = new Crc32();
        // The file is read in 1 MiB chunks; the result is the same as one Update over the whole
        // file.
        var buffer = new byte[1 << 20];
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
        {
            int read;
            while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
                sum.Update(buffer, 0, read);
        }
        return sum.Value;
    }
}
