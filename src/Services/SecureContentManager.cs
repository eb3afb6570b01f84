using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuadeLia.Services
{
    /// <summary>
    /// Content store for downloaded JSON and images. It keeps each item at its logical path as it
    /// is and decrypts nothing: plain content is read back unchanged, and content that is not
    /// plain text stays unreadable (the JSON reads throw, the byte reads return the bytes as
    /// stored, which the image callers reject by signature).
    /// </summary>
    public static class SecureContentManager
    {
        private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        public static bool EncryptedFileExists(string path)
        {
            return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
        }

        public static Task<T?> DecryptJsonWithMigrationAsync<T>(string path, CancellationToken cancellationToken = default)
        {
            // Stored and legacy plain files are the same file here, so there is nothing to migrate.
            return DecryptJsonAsync<T>(path, cancellationToken);
        }

        public static async Task<T?> DecryptJsonAsync<T>(string path, CancellationToken cancellationToken = default)
        {
            var bytes = await DecryptBytesAsync(path, cancellationToken).ConfigureAwait(false);
            if (bytes == null)
            {
                return default;
            }

            string text;
            try
            {
                text = StrictUtf8.GetString(bytes);
            }
            catch (DecoderFallbackException ex)
            {
                throw new CryptographicException($"Content at {path} is not plain text and is not decoded.", ex);
            }

            if (typeof(T) == typeof(string))
            {
                return (T)(object)text.TrimStart('\uFEFF');
            }

            return JsonSerializer.Deserialize<T>(text);
        }

        public static async Task EncryptJsonAsync<T>(string path, T payload, CancellationToken cancellationToken = default)
        {
            // A string payload is already JSON text and is stored as it is.
            var json = payload as string ?? JsonSerializer.Serialize(payload);
            await EncryptBytesAsync(path, Encoding.UTF8.GetBytes(json), cancellationToken).ConfigureAwait(false);
        }

        public static Task<byte[]?> DecryptBytesWithMigrationAsync(string path, CancellationToken cancellationToken = default)
        {
            return DecryptBytesAsync(path, cancellationToken);
        }

        public static async Task<byte[]?> DecryptBytesAsync(string path, CancellationToken cancellationToken = default)
        {
            if (!EncryptedFileExists(path))
            {
                return null;
            }

            return await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        }

        public static async Task EncryptBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken = default)
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Written beside the target and moved over it, so a reader never sees a partial file.
            var tempPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await File.WriteAllBytesAsync(tempPath, bytes, cancellationToken).ConfigureAwait(false);
                File.Move(tempPath, path, overwrite: true);
            }
            finally
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
        }
    }
}
