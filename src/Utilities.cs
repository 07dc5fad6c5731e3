namespace BioUpdate
{
    using System.Text;

    public static class Utilities
    {
        /// <summary>
        /// Hashes a pass phrase into the text from which the firmware key is derived: a 32-bit
        /// multiplicative hash of its bytes, as eight hex digits.
        /// </summary>
        public static string HashPascal(string text)
        {
            uint hash = 0;
            foreach (byte b in Encoding.UTF8.GetBytes(text))
            {
                hash = hash * 31 + b;
            }
            return hash.ToString("X8");
        }
    }
}
