/*
 * Builds a string of the given length, drawing each character uniformly from 62 letters and digits
 * with the cryptographic random generator. For example, length 4 allows 14,776,336 different
 * strings.
 */
using System.Security.Cryptography;

namespace Elmerio.Common
{
    public class RandomStringGenerator : IRandomStringGenerator
    {
        private const string Chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        public string GetRandomString(int length)
        {
            var chars = new char[length];
            for (int i = 0; i < chars.Length; i++)
            {
                chars[i] = Chars[RandomNumberGenerator.GetInt32(Chars.Length)];
            }
            return new string(chars);
        }
    }

}
