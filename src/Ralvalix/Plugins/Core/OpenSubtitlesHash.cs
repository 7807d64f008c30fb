namespace Ralvalix.Plugins.Core;

using System;
using System.Globalization;
using System.IO;

/// <summary>
/// OpenSubtitles hash: the file size plus the 64-bit word sum of the first and last 64 KiB.
/// </summary>
public static class OpenSubtitlesHash
{
    /// <summary>The hash as 16 hex digits, or null when the file is too small or unreadable.</summary>
    public static string Compute(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096, false))
            {
                var size = fs.Length;
                // Files under 128 KiB are rejected, so the first and last 64 KiB blocks never
                // overlap.
                if (size < 128L * 1024)
                {
                    return null; // undefined by the spec — searching unhashed is still correct
                }

                // The file size seeds the sum; ulong addition wraps silently, which is what the
                // hash relies on.
                var hash = (ulong)size;
                var buf = new byte[65536];
                foreach (var offset in new[] { 0L, size - 65536 })
                {
                    fs.Seek(offset, SeekOrigin.Begin);
                    var filled = 0;
                    while (filled < buf.Length)
                    {
                        var read = fs.Read(buf, filled, buf.Length - filled);
                        if (read <= 0)
                        {
                            // A short read means the file shrank while being read; the hash is
                            // then abandoned.
                            return null;
                        }
                        filled += read;
                    }
                    for (var i = 0; i < buf.Length; i += 8)
                    {
                        hash += BitConverter.ToUInt64(buf, i); // little-endian 64-bit word sum
                    }
                }

                return hash.ToString("x16", CultureInfo.InvariantCulture);
            }
        }
        catch (Exception)
        {
            return null;
        }
    }
}
