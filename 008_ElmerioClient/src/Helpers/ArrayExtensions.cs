/*
 * Copies part of a byte array, shortening the requested length so the copy never runs past the end
 * of the source.
 */
namespace Elmerio.Client.Helpers
{
    public static class ArrayExtensions
    {
        public static byte[] Slice(this byte[] source, uint start, uint length)
        {
            // start equal to Length is accepted and yields an empty array.
            if (start > source.Length)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Example: for a 10-byte source, start 8 and length 5 gives 10 - 8 = 2 bytes.
            var newLength = start + length > source.Length ? source.Length - start : length;

            var array = new byte[newLength];
            Array.Copy(source, start, array, 0, newLength);
            return array;
        }
    }
}
