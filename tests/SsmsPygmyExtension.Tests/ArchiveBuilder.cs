/*
 * Produces test input bytes: an in-memory zip built from path and text pairs, or a text's UTF-8
 * bytes without a byte order mark.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace SsmsPygmyExtension.Tests;

internal static class ArchiveBuilder
{
    /// <summary>
    /// Builds a real zip archive in memory; each entry's text is its content.
    /// </summary>
    public static byte[] Zip(params (string Path, string Text)[] entries)
    {
        using var stream = new MemoryStream();
        // The archive is disposed before ToArray so its central directory gets written; leaveOpen
        // keeps the stream usable afterwards.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var (path, text) in entries)
            {
                // Without a byte order mark, each entry holds exactly the text's UTF-8 bytes.
                using var writer = new StreamWriter(archive.CreateEntry(path).Open(), new UTF8Encoding(false));
                writer.Write(text);
            }
        }

        return stream.ToArray();
    }

    public static byte[] Bytes(string text) => new UTF8Encoding(false).GetBytes(text);
}
