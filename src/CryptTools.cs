using System;
using System.Text;
using System.Security.Cryptography;

namespace JalneNia.DataInterfaceServer
{
    /// <summary>
    /// Base64 hashing helpers. A hash stored with its salt is laid out as hash bytes followed by
    /// salt bytes, and VerifyHash relies on that layout to split them apart.
    /// </summary>
    public class CryptTools
    {
        #region Constants
        public enum HashAlgorithmEnum
        {
            MD5,
            SHA1,
            SHA256,
            SHA384,
            SHA512
        }
        #endregion
        #region Hashing
        // Compute hash for string encoded as UTF8
        public static string ComputeHash(string plainText, HashAlgorithmEnum hashAlgorithm, string salt, bool keepSalt = false)
        {
            // An empty salt counts as no salt, so a random salt is generated and keepSalt must be
            // true.
            byte[] saltBytes = string.IsNullOrEmpty(salt) ? null : Encoding.UTF8.GetBytes(salt);
            return ComputeHash(plainText, hashAlgorithm, saltBytes, keepSalt);
        }
        // Compute hash for string encoded as UTF8
        public static string ComputeHash(string plainText, HashAlgorithmEnum hashAlgorithm, byte[] saltBytes, bool keepSalt = false)
        {
            // Convert plain text into a byte array.
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);
            // Allocate array, which will hold plain text and salt.
            byte[] plainTextWithSaltBytes;
            // If salt is not specified, generate it on the fly.
            if (saltBytes == null)
            {
                // Without keepSalt the random salt would be lost and the result could never be
                // verified, so this combination throws.
                if (!keepSalt)
                    throw new ArgumentException("We must keep randomly generated salt with the result hash otherwise we never can check this hash.");
                var random = new Random();
                // The upper bound is exclusive, so the salt is 4 to 7 bytes long.
                int saltSize = random.Next(4, 8);
                // Allocate a byte array, which will hold the salt.
                saltBytes = new byte[saltSize];

                // Initialize a random number generator.
                using (var rngCsp = new RNGCryptoServiceProvider())
                {
                    // Fill the salt with cryptographically strong byte values.
                    rngCsp.GetNonZeroBytes(saltBytes);
                }
            }

            // Salt goes after the text bytes, and VerifyHash rebuilds the same order.
            plainTextWithSaltBytes = new byte[plainTextBytes.Length + saltBytes.Length];
            for (int i = 0; i < plainTextBytes.Length; i++)
                plainTextWithSaltBytes[i] = plainTextBytes[i];
            for (int i = 0; i < saltBytes.Length; i++)
                plainTextWithSaltBytes[plainTextBytes.Length + i] = saltBytes[i];

            // Get an instance of the specified hash algorithm.
            HashAlgorithm hashAlgo;
            // Any value not listed, including MD5 itself, falls back to MD5.
            switch (hashAlgorithm)
            {
                case HashAlgorithmEnum.SHA1:
                    hashAlgo = new SHA1Managed();
                    break;
                case HashAlgorithmEnum.SHA256:
                    hashAlgo = new SHA256Managed();
                    break;
                case HashAlgorithmEnum.SHA384:
                    hashAlgo = new SHA384Managed();
                    break;
                case HashAlgorithmEnum.SHA512:
                    hashAlgo = new SHA512Managed();
                    break;
                default:
                    hashAlgo = new MD5CryptoServiceProvider();
                    break;
            }
            // Compute hash value of our plain text with appended salt.
            byte[] hash;
            using (hashAlgo)
                hash = hashAlgo.ComputeHash(plainTextWithSaltBytes);

            // Example with SHA256 and a 5-byte salt: 32 + 5 = 37 bytes, encoded as 52 Base64
            // characters.
            if (keepSalt)
            {
                // Create array which will hold hash and original salt bytes.
                byte[] hashWithSaltBytes = new byte[hash.Length + saltBytes.Length];

                // Copy hash bytes into resulting array.
                for (int i = 0; i < hash.Length; i++)
                    hashWithSaltBytes[i] = hash[i];

                // Append salt bytes to the result.
                for (int i = 0; i < saltBytes.Length; i++)
                    hashWithSaltBytes[hash.Length + i] = saltBytes[i];

                // Convert result into a base64-encoded string.
                string hashValue = Convert.ToBase64String(hashWithSaltBytes);

                // Return the result.
                return hashValue;
            }
            else
            {
                return Convert.ToBase64String(hash);
            }
        }
        // Compute hash for string encoded as UTF8
        public static string ComputeHash(string plainText, HashAlgorithmEnum hashAlgorithm)
        {
            // Convert plain text into a byte array.
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(plainText);

            // Get an instance of the specified hash algorithm.
            HashAlgorithm hashAlgo;
            switch (hashAlgorithm)
            {
                case HashAlgorithmEnum.SHA1:
                    hashAlgo = new SHA1Managed();
                    break;
                case HashAlgorithmEnum.SHA256:
                    hashAlgo = new SHA256Managed();
                    break;
                case HashAlgorithmEnum.SHA384:
                    hashAlgo = new SHA384Managed();
                    break;
                case HashAlgorithmEnum.SHA512:
                    hashAlgo = new SHA512Managed();
                    break;
                default:
                    hashAlgo = new MD5CryptoServiceProvider();
                    break;
            }
            // Compute hash value of our plain text.
            byte[] hash;
            using (hashAlgo)
                hash = hashAlgo.ComputeHash(plainTextBytes);
            // Convert result into a base64-encoded string.
            return Convert.ToBase64String(hash);
        }

        /// <summary>
        /// Returns false when the decoded value is shorter than the digest of the chosen algorithm.
        /// Throws FormatException when hashValue is not valid Base64.
        /// </summary>
        public static bool VerifyHash(string plainText, HashAlgorithmEnum hashAlgorithm, string hashValue, string salt = null)
        {
            byte[] saltBytes = string.IsNullOrEmpty(salt) ? null : Encoding.UTF8.GetBytes(salt);
            // Convert base64-encoded hash value into a byte array.
            byte[] hashWithSaltBytes = Convert.FromBase64String(hashValue);

            // We must know size of hash (without salt).
            int hashSizeInBits;
            // Size of hash is based on the specified algorithm.
            switch (hashAlgorithm)
            {
                case HashAlgorithmEnum.SHA1:
                    hashSizeInBits = 160;
                    break;
                case HashAlgorithmEnum.SHA256:
                    hashSizeInBits = 256;
                    break;
                case HashAlgorithmEnum.SHA384:
                    hashSizeInBits = 384;
                    break;
                case HashAlgorithmEnum.SHA512:
                    hashSizeInBits = 512;
                    break;
                // These sizes must match the algorithms chosen in ComputeHash, otherwise the salt
                // split lands on the wrong byte.
                default: // Must be MD5
                    hashSizeInBits = 128;
                    break;
            }

            // Convert size of hash from bits to bytes.
            int hashSizeInBytes = hashSizeInBits / 8;

            // Make sure that the specified hash value is long enough.
            if (hashWithSaltBytes.Length < hashSizeInBytes)
                return false;

            string expectedHashString;
            // Exactly digest length means no salt was stored, so the hash is recomputed with the
            // given salt or with none. Anything beyond the digest is taken as the stored salt and
            // takes precedence over the salt argument. The match is then an exact comparison of
            // the Base64 strings.
            if (hashWithSaltBytes.Length == hashSizeInBytes)
            {
                expectedHashString = (saltBytes == null) ? ComputeHash(plainText, hashAlgorithm) : ComputeHash(plainText, hashAlgorithm, saltBytes, false);
            }
            else
            {
                // Allocate array to hold original salt bytes retrieved from hash.
                saltBytes = new byte[hashWithSaltBytes.Length - hashSizeInBytes];

                // Copy salt from the end of the hash to the new array.
                for (int i = 0; i < saltBytes.Length; i++)
                    saltBytes[i] = hashWithSaltBytes[hashSizeInBytes + i];

                // Compute a new hash string.
                expectedHashString = ComputeHash(plainText, hashAlgorithm, saltBytes, true);
            }


            // If the computed hash matches the specified hash,
            // the plain text value must be correct.
            return (hashValue == expectedHashString);
        }
        
        /// <summary>
        /// Plain Base64 of the UTF-8 bytes, reversed by DecryptBase64 without any key. Null and
        /// empty map to an empty string in both directions.
        /// </summary>
        public static string EncryptBase64(string value) => string.IsNullOrEmpty(value) ? string.Empty : Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        public static string DecryptBase64(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            // Throws FormatException for input that is not valid Base64.
            byte[] b = Convert.FromBase64String(value);
            return Encoding.UTF8.GetString(b, 0, b.Length);
        }
        #endregion
    }
}
