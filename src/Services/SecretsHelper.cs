using System.Security.Cryptography;

namespace QuadeLia.Services
{
    /// <summary>
    /// Random identifiers for documents the app creates itself.
    /// </summary>
    public static class SecretsHelper
    {
        private const string IdAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        private const int IdLength = 20;

        /// <summary>
        /// A 20-character alphanumeric id in the style of Firestore's generated document ids,
        /// drawn from the cryptographic random number generator.
        /// </summary>
        public static string GenerateSecureDocumentId()
        {
            return RandomNumberGenerator.GetString(IdAlphabet, IdLength);
        }
    }
}
