/*
 * Unpacks the first zip entry into an in-memory copy, so the archive can be closed before the
 * content is read.
 */
using System.IO;
using System.IO.Compression;

namespace WELRODOR.Utils
{
    public static class Compression
    {
        /// <summary>The content of the first entry of a zip archive.</summary>
        public static Stream UnZipFile(Stream zipStream)
        {
            using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Read))
            using (Stream entry = archive.Entries[0].Open())
            {
                MemoryStream content = new MemoryStream();
                entry.CopyTo(content);
                // Rewound so callers read from the start.
                content.Position = 0;
                return content;
            }
        }
    }
}
