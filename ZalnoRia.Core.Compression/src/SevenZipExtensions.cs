/*
 * Tests whether a file name ends in .zip, .rar or .7z, ignoring case.
 */
namespace ZalnoRia.Core.Compression
{
    public static class SevenZipExtensions
    {
        public static bool IsExtractable(this string fileName)
        {
            // Null or empty names return false first, so EndsWith is never called on null.
            if (string.IsNullOrEmpty(fileName)) return false;
            return fileName.EndsWith(".zip", System.StringComparison.InvariantCultureIgnoreCase) ||
                   fileName.EndsWith(".rar", System.StringComparison.InvariantCultureIgnoreCase) ||
                   fileName.EndsWith(".7z", System.StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
