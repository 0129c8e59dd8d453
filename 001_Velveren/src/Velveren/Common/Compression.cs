/*
 * Inflates a GZip byte array fully into memory. Both methods wrap the input in a MemoryStream,
 * copy the GZipStream into a growing output stream and return its bytes.
 */
using System.IO.Compression;

namespace Velveren.Common
{
    /// <summary>
    /// Данные буфера обмена устройств с сервера библиотеки сжаты GZip
    /// </summary>
    public static class Compression
    {
        public static byte[] Decompress(byte[] data)
        {
            using var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
            using var output = new MemoryStream();
            input.CopyTo(output);
            return output.ToArray();
        }

        public static async Task<byte[]> DecompressAsync(byte[] data)
        {
            using var input = new GZipStream(new MemoryStream(data), CompressionMode.Decompress);
            using var output = new MemoryStream();
            // ConfigureAwait(false) lets the copy resume on any thread instead of the caller's
            // captured context.
            await input.CopyToAsync(output).ConfigureAwait(false);
            return output.ToArray();
        }
    }
}
