// Stand-in for the FileManagement plugin, which is not on this machine: listing a folder's
// files, and AES encryption with a key from SHA-256 of the password and a random IV before
// the cipher text.
using System.IO;
using System.Linq;
using System.Security.Cryptography;

public static class FileManagement
{
    public static string[] ListFiles(string folder, bool withExtension, bool withFolder)
    {
        return Directory.GetFiles(folder)
            .Select(f => withFolder ? f : withExtension ? Path.GetFileName(f) : Path.GetFileNameWithoutExtension(f))
            .ToArray();
    }

    public static byte[] Encrypt(byte[] data, byte[] password)
    {
        using (Aes aes = Aes.Create())
        {
            aes.Key = SHA256.HashData(password);
            return aes.IV.Concat(aes.EncryptCbc(data, aes.IV)).ToArray();
        }
    }
}
