/*
 * Reads byte ranges of a file and computes its SHA-256 as lowercase hex. Both open the file
 * read-only while letting other readers share it.
 */
using System.Security.Cryptography;


namespace GALDALIA.BEM.FileTransfer.Helper;

public static class FileHelper
{
    public static byte[] GetChunck(string path, long start, long end)
    {
        // end is inclusive, so start 0 and end 99 give a 100-byte buffer.
        var finalEnd = end + 1;
        byte[] bytes = new byte[finalEnd - start];

        using (FileStream fs = new FileStream(
        path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            fs.Seek(start, SeekOrigin.Begin);
            fs.Read(bytes, 0, bytes.Length);
        }
        return bytes;
    }

    public static string ComputeHash(string path)
    {
        var hash = "";
        using (var openFileStream = new FileStream(
        path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            using (SHA256 mySHA256 = SHA256.Create())
            {
                var byteHash = mySHA256.ComputeHash(openFileStream);
                hash = PrettyHash(byteHash);
            }
        }

        return hash;
    }
    private static string PrettyHash(byte[] hash)
    {
        // BitConverter yields dashed uppercase pairs; removing the dashes and lowering the case
        // gives a 64-character hash.
        return BitConverter.ToString(hash).Replace("-", "").ToLower();
    }
}
