/*
 * Computes a lowercase hex SHA-256 digest of a stream's contents. A seekable stream is hashed from
 * its start, and its position is put back afterwards, even if hashing throws.
 */
using System.Security.Cryptography;

namespace Pellefen.PELNOTOR.Server.Services.Files.Helpers;

internal static class FileHashHelper
{
    public static async Task<string> CalculateFileHashAsync(Stream stream)
    {
        var originalPosition = stream.CanSeek ? stream.Position : 0;
        
        try
        {
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
            
            using var sha256 = SHA256.Create();
            var hashBytes = await sha256.ComputeHashAsync(stream);
            // Each of the 32 hash bytes becomes two hex digits, so the result is 64 characters.
            return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
        }
        finally
        {
            if (stream.CanSeek)
                stream.Position = originalPosition;
        }
    }
}
