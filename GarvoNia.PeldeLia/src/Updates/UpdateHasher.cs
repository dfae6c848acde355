/*
 * Computes the MD5 of the file's contents as uppercase hex, two digits per byte and 32 characters
 * in all. Verify compares that hex to the package hash with case-sensitive equality, so a
 * lowercase hash never matches. It returns false for a blank hash, and && skips opening the file
 * when it does not exist.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GarvoNia.PeldeLia.Updates
{
    public class UpdateHasher
    {
        private readonly FileInfo _updateFile;

        public UpdateHasher(FileInfo updateFile)
        {
            _updateFile = updateFile;
        }

        public string Create()
        {
            var md5 = MD5.Create();
            var sb = new StringBuilder();
                byte[] hash;

            using (var stream = File.OpenRead(_updateFile.FullName))
            {
                hash = md5.ComputeHash(stream);
            }

            foreach (var b in hash)
            {
                sb.AppendFormat("{0:X2}", b);
            }

            return sb.ToString();
        }

        public bool Verify(string packageHash)
        {
            if (string.IsNullOrWhiteSpace(packageHash))
                return false;

            return _updateFile.Exists && packageHash == Create();
        }
    }
}
