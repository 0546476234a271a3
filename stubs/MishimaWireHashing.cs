// Stand-in for the outside library MishimaWire.Hashing, which no package registry serves.
// System.IO.Hashing cannot resume a CRC from a given state, which VectorWal needs.
namespace MishimaWire.Hashing;

/// <summary>The reflected IEEE CRC-32 update (polynomial 0xEDB88320), with no seed or inversion of its own.</summary>
public static class MishimaIeeeCrc32
{
    private static readonly uint[] Table = BuildTable();

    /// <summary>Feeds <paramref name="data"/> into the running register <paramref name="crc"/>.</summary>
    public static uint Accumulate(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (byte b in data)
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc;
    }

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            uint c = i;
            for (int bit = 0; bit < 8; bit++)
                c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[i] = c;
        }

        return table;
    }
}
