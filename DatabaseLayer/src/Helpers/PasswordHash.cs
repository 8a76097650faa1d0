using System;
using System.Security.Cryptography;

namespace DatabaseLayer.Helpers
{
    /// <summary>
    /// Salted PBKDF2 password hashes in the form "iterations:salt:hash" (salt and hash in Base64).
    /// </summary>
    public class PasswordHash
    {
        private const int SaltBytes = 16;
        private const int HashBytes = 32;
        private const int Iterations = 100000;

        public static string CreateHash(string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(SaltBytes);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
            return Iterations + ":" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
        }

        /// <summary>
        /// False for a wrong password and for a hash that is null or not in CreateHash's form.
        /// </summary>
        public static bool ValidatePassword(string password, string correctHash)
        {
            try
            {
                string[] parts = correctHash.Split(':');
                if (parts.Length != 3)
                    return false;
                byte[] salt = Convert.FromBase64String(parts[1]);
                byte[] hash = Convert.FromBase64String(parts[2]);
                byte[] testHash = Rfc2898DeriveBytes.Pbkdf2(password, salt, int.Parse(parts[0]), HashAlgorithmName.SHA256, hash.Length);
                return CryptographicOperations.FixedTimeEquals(hash, testHash);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
