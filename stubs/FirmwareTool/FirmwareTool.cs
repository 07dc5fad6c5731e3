// Stand-in for the publisher's firmware packaging: makes the files that the update server
// (a static HTTP folder standing in for updates.example) serves, with the project's own scheme.
// Usage: FirmwareTool <pass phrase> <plain firmware> <folder> <list .dat name> <encrypted name>
// The encrypted file is 8 bytes (the plain length), the IV, the MD5 of the plain firmware, then
// Twofish-CBC of the firmware padded to whole blocks, the last byte giving the pad length. The key
// is SHA-256 of the first 8 bytes and Utilities.HashPascal of the pass phrase.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

public static class FirmwareTool
{
    public static void Encrypt(string passPhrase, byte[] plain, string encryptedPath)
    {
        byte[] header = BitConverter.GetBytes((ulong)plain.Length);
        SHA256 sha = SHA256.Create();
        byte[] keyText = Encoding.UTF8.GetBytes(BioUpdate.Utilities.HashPascal(passPhrase));
        sha.TransformBlock(header, 0, header.Length, null, 0);
        sha.TransformFinalBlock(keyText, 0, keyText.Length);
        TwofishManaged twofish = new TwofishManaged();
        twofish.GenerateIV();
        int pad = 16 - plain.Length % 16;
        byte[] padded = new byte[plain.Length + pad];
        Array.Copy(plain, padded, plain.Length);
        for (int i = plain.Length; i < padded.Length; i++)
            padded[i] = (byte)pad;
        byte[] cipher = twofish.CreateEncryptor(sha.Hash, twofish.IV).TransformFinalBlock(padded, 0, padded.Length);
        using (FileStream file = File.Create(encryptedPath))
        {
            file.Write(header, 0, 8);
            file.Write(twofish.IV, 0, 16);
            file.Write(MD5.Create().ComputeHash(plain), 0, 16);
            file.Write(cipher, 0, cipher.Length);
        }
    }

    static int Main(string[] args)
    {
        if (args.Length != 5)
        {
            Console.Error.WriteLine("usage: FirmwareTool <pass phrase> <plain firmware> <folder> <list .dat name> <encrypted name>");
            return 2;
        }
        Directory.CreateDirectory(args[2]);
        Encrypt(args[0], File.ReadAllBytes(args[1]), Path.Combine(args[2], args[4]));
        File.WriteAllText(Path.Combine(args[2], args[3]), args[4] + "\r\n");
        return 0;
    }
}
