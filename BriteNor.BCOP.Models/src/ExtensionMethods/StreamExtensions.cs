/*
 * Reads a stream into a byte array, synchronously or with cancellation, copying through a
 * temporary MemoryStream unless the input already is one.
 */
namespace BriteNor.BCOP.Models.ExtensionMethods;

public static class StreamExtensions
{
    public static byte[] ReadAllBytes(this Stream instream)
    {
        // ToArray returns a MemoryStream's whole contents regardless of Position, whereas other
        // streams are read from their current position to the end.
        if (instream is MemoryStream stream)
            return stream.ToArray();
        
        using (MemoryStream memoryStream = new())
        {
            instream.CopyTo(memoryStream);
            return memoryStream.ToArray();
        }
    }

    public static async Task<byte[]> ReadAllBytesAsync(this Stream instream, CancellationToken cancellationToken)
    {
        if (instream is MemoryStream stream)
            return stream.ToArray();
        
        using (MemoryStream memoryStream = new())
        {
            await instream.CopyToAsync(memoryStream, cancellationToken);
            return memoryStream.ToArray();
        }
    }
}
