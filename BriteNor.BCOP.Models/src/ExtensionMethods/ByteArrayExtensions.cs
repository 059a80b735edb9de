using System.Text;

namespace BriteNor.BCOP.Models.ExtensionMethods;

public static class ByteArrayExtensions
{
    /// <summary>
    /// UTF-16 when the bytes start with a UTF-16 byte-order mark (little or big endian), else
    /// UTF-8.
    /// </summary>
    public static Encoding DetectEncoding(this byte[] bytes)
    {
        if (bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE)
            return Encoding.Unicode;
        if (bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF)
            return Encoding.BigEndianUnicode;
        return Encoding.UTF8;
    }
}
