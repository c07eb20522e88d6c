using System;
using System.Globalization;
using System.Security.Cryptography;

namespace Pelvenia.Security
{
    /// <summary>
    /// Builds and checks salted PBKDF2-SHA1 hashes. The combined form is "iterations:salt:hash",
    /// with the salt and hash in Base64.
    /// </summary>
    internal class PasswordHash
    {
        /// <summary>
        /// Lengths are in bytes. 24 bytes encode to exactly 32 Base64 characters with no padding.
        /// </summary>
        public const int SaltLength = 24;

        public const int HashLength = 24;
        /// <summary>
        /// The separate salt-and-hash overload of ValidatePassword uses this constant rather than a
        /// stored count. Changing it makes every existing separately stored hash fail.
        /// </summary>
        public const int PBKDF2Iterations = 1000;

        /// <summary>
        /// These constants define the encoding and may not be changed.
        /// </summary>
        public const int IterationIndex = 0;

        /// <summary>
        /// Field positions after splitting the combined string on ':'.
        /// </summary>
        public const int SaltIndex = 1;
        public const int PBKDF2Index = 2;

        /// <summary>
        /// Creates a salted PBKDF2 hash of the password.
        /// </summary>
        /// <param name="password">The password to hash.</param>
        /// <returns>The hash of the password.</returns>
        public static string CreateHash(string password, out string saltstr, out string hashstr)
        {
            // Generate a random salt
            var csprng = new RNGCryptoServiceProvider();
            var salt = new byte[SaltLength];
            csprng.GetBytes(salt);

            // Hash the password and encode the parameters
            byte[] hash = PBKDF2(password, salt, PBKDF2Iterations, HashLength);
            saltstr = Convert.ToBase64String(salt);
            hashstr = Convert.ToBase64String(hash);
            // Resulting shape: "1000:", then 32 Base64 characters, ":", then 32 more.
            return PBKDF2Iterations + ":" + saltstr + ":" + hashstr;
        }

        /// <summary>
        /// Validates a password given a hash of the correct one.
        /// </summary>
        /// <param name="password">The password to check.</param>
        /// <param name="saltstr">The salt of the correct password.</param>
        /// <param name="hashstr">A hash of the correct password.</param>
        /// <returns>True if the password is correct. False otherwise.</returns>
        public static bool ValidatePassword(string password, string saltstr, string hashstr)
        {
            // A null password, malformed Base64 or any other failure yields false instead of an
            // exception.
            try
            {
                // Rebuilds the combined form from the separately stored salt and hash.
                return ValidatePassword(password, Convert.ToString(PBKDF2Iterations, CultureInfo.InvariantCulture) + ":" + saltstr + ":" + hashstr);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Throws on a null string, fewer than three fields, a non-numeric count or invalid Base64.
        /// Callers of this overload handle those themselves.
        /// </summary>
        public static bool ValidatePassword(string password, string goodHash)
        {
            // Extract the parameters from the hash
            char[] delimiter = { ':' };
            string[] split = goodHash.Split(delimiter);
            int iterations = Int32.Parse(split[IterationIndex]);
            byte[] salt = Convert.FromBase64String(split[SaltIndex]);
            byte[] hash = Convert.FromBase64String(split[PBKDF2Index]);

            // Derives as many bytes as the stored hash holds, so hashes of other lengths still
            // compare.
            byte[] testHash = PBKDF2(password, salt, iterations, hash.Length);
            return SlowEquals(hash, testHash);
        }

        /// <summary>
        /// Compares two byte arrays in length-constant time. This comparison
        /// method is used so that password hashes cannot be extracted from
        /// on-line systems using a timing attack and then attacked off-line.
        /// </summary>
        /// <param name="a">The first byte array.</param>
        /// <param name="b">The second byte array.</param>
        /// <returns>True if both byte arrays are equal. False otherwise.</returns>
        private static bool SlowEquals(byte[] a, byte[] b)
        {
            // A length mismatch is folded into diff instead of returning early. The loop never
            // stops at the first differing byte.
            uint diff = (uint)a.Length ^ (uint)b.Length;
            for (int i = 0; i < a.Length && i < b.Length; i++)
                diff |= (uint)a[i] ^ (uint)b[i];
            return diff == 0;
        }

        /// <summary>
        /// Computes the PBKDF2-SHA1 hash of a password.
        /// </summary>
        /// <param name="password">The password to hash.</param>
        /// <param name="salt">The salt.</param>
        /// <param name="iterations">The PBKDF2 iteration count.</param>
        /// <param name="outputBytes">The length of the hash to generate, in bytes.</param>
        /// <returns>A hash of the password.</returns>
        private static byte[] PBKDF2(string password, byte[] salt, int iterations, int outputBytes)
        {
            // This constructor uses HMAC-SHA1; a null password throws.
            Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, salt) { IterationCount = iterations };
            return pbkdf2.GetBytes(outputBytes);
        }
    }
}
