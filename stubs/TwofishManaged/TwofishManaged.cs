// Stand-in for the TwofishManaged class that the firmware files are encrypted with: a
// SymmetricAlgorithm for Twofish, CBC, 128-bit blocks, handing the cipher on to BouncyCastle.
using System;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

public class TwofishManaged : SymmetricAlgorithm
{
    public TwofishManaged()
    {
        LegalBlockSizesValue = new[] { new KeySizes(128, 128, 0) };
        LegalKeySizesValue = new[] { new KeySizes(128, 256, 64) };
        BlockSizeValue = 128;
        KeySizeValue = 256;
        ModeValue = CipherMode.CBC;
        PaddingValue = PaddingMode.None;
    }

    public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
    {
        return new Transform(false, rgbKey, rgbIV);
    }

    public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
    {
        return new Transform(true, rgbKey, rgbIV);
    }

    public override void GenerateIV()
    {
        IVValue = new byte[16];
        RandomNumberGenerator.Create().GetBytes(IVValue);
    }

    public override void GenerateKey()
    {
        KeyValue = new byte[32];
        RandomNumberGenerator.Create().GetBytes(KeyValue);
    }

    /// <summary>
    /// Twofish-CBC over whole blocks; the files carry their own padding length in the last byte.
    /// </summary>
    private sealed class Transform : ICryptoTransform
    {
        private readonly IBlockCipher cipher;

        public Transform(bool encrypt, byte[] key, byte[] iv)
        {
            cipher = new CbcBlockCipher(new TwofishEngine());
            cipher.Init(encrypt, new ParametersWithIV(new KeyParameter(key), iv));
        }

        public int InputBlockSize { get { return 16; } }
        public int OutputBlockSize { get { return 16; } }
        public bool CanTransformMultipleBlocks { get { return true; } }
        public bool CanReuseTransform { get { return false; } }

        public int TransformBlock(byte[] input, int inputOffset, int count, byte[] output, int outputOffset)
        {
            for (int i = 0; i + 16 <= count; i += 16)
            {
                cipher.ProcessBlock(input, inputOffset + i, output, outputOffset + i);
            }
            return count - count % 16;
        }

        public byte[] TransformFinalBlock(byte[] input, int inputOffset, int count)
        {
            byte[] output = new byte[count - count % 16];
            TransformBlock(input, inputOffset, count, output, 0);
            return output;
        }

        public void Dispose()
        {
        }
    }
}
