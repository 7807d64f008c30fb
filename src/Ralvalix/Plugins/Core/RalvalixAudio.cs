namespace Ralvalix.Plugins.Core;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Audio helpers built on ffmpeg: probing the audio track languages and extracting one track as mono
/// 16 kHz AAC in an .m4a container.
/// </summary>
public static class RalvalixAudio
{
    /// <summary>The ffmpeg arguments that turn the chosen audio stream into mono 16 kHz AAC (32 kbit/s, mp4 container).</summary>
    public static string Arguments(string media, string output, int audioIndex = 0)
        => "-nostdin -hide_banner -loglevel error -y -i " + Quote(media) + " -map 0:a:" + audioIndex.ToString(CultureInfo.InvariantCulture)
           + " -vn -sn -dn -ac 1 -ar 16000 -c:a aac -b:a 32k -f mp4 " + Quote(output);

    /// <summary>Quotes one command-line argument.</summary>
    public static string Quote(string arg)
    {
        // Windows quoting: backslash runs need doubling only right before a '"' or the closing quote.
        var sb = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var ch in arg)
        {
            if (ch == '\\')
            {
                backslashes++;
                continue;
            }
            if (ch == '"')
            {
                // With n backslashes before a quote, 2n+1 are written: 2n for the backslashes
                // themselves and one to escape the quote.
                sb.Append('\\', backslashes * 2 + 1).Append('"');
            }
            else
            {
                sb.Append('\\', backslashes).Append(ch);
            }
            backslashes = 0;
        }
        // Trailing backslashes are doubled so that the closing quote is not escaped; for example
        // "C:\dir\" becomes "C:\dir\\".
        return sb.Append('\\', backslashes * 2).Append('"').ToString();
    }

    /// <summary>
    /// ffmpeg -i reports one «Stream #0:N[tags](lang): Audio:» line per audio stream, in the file's audio
    /// order. An untagged track is null.
    /// </summary>
    public static IReadOnlyList<string> ParseAudioLanguages(string ffmpegReport)
    {
        var langs = new List<string>();
        // The two optional bracket groups accept stream-id tags placed either before or after the
        // "(lang)" part.
        foreach (Match m in Regex.Matches(ffmpegReport ?? "", @"Stream #\d+:\d+(?:\[[^\]]*\])?(?:\(([a-zA-Z]{2,3})\))?(?:\[[^\]]*\])?: Audio:"))
        {
            // A code that ToApi can't map also becomes null, so the list index stays aligned with
            // the audio stream index.
            langs.Add(m.Groups[1].Success ? RalvalixLanguages.ToApi(null, m.Groups[1].Value) : null);
        }
        return langs;
    }

    /// <summary>Bounded ffmpeg probe; [] on any failure (unreadable file, hung ffmpeg).</summary>
    public static async Task<IReadOnlyList<string>> ProbeAudioLanguagesAsync(string ffmpeg, string media, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(ffmpeg) || !File.Exists(media))
        {
            return Array.Empty<string>();
        }

        try
        {
            using var p = new Process
            {
                StartInfo = new ProcessStartInfo(ffmpeg, "-nostdin -hide_banner -i " + Quote(media))
                {
                    UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true, CreateNoWindow = true,
                },
            };

            p.Start();
            // Only stderr is read, because ffmpeg prints its stream summary there; stdout is
            // redirected but never read.
            var stderr = p.StandardError.ReadToEndAsync();
            // ffmpeg -i exits with «at least one output specified» after printing the summary.
            if (await Task.WhenAny(stderr, Task.Delay(TimeSpan.FromSeconds(20), ct)).ConfigureAwait(false) != stderr)
            {
                try { p.Kill(); } catch (InvalidOperationException) { }
                return Array.Empty<string>();
            }

            return ParseAudioLanguages(await stderr.ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Transcodes the chosen audio stream into a temp file and returns its path. Throws <see cref="RalvalixException" /> if ffmpeg
    /// can't do it.
    /// </summary>
    public static async Task<string> ExtractAsync(string ffmpeg, string media, CancellationToken ct, int audioIndex = 0)
    {
        if (string.IsNullOrWhiteSpace(ffmpeg))
        {
            throw new RalvalixException(RalvalixErrorKind.Other, "No ffmpeg: the server's ffmpeg path is not set.");
        }

        if (!File.Exists(media))
        {
            throw new RalvalixException(RalvalixErrorKind.Other, "The video file is not readable on this server.");
        }

        var output = Path.Combine(Path.GetTempPath(), "ralvalix-audio-" + Guid.NewGuid().ToString("N") + ".m4a");
        var psi = new ProcessStartInfo(ffmpeg, Arguments(media, output, audioIndex))
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
        };

        using var p = new Process { StartInfo = psi };

        try
        {
            p.Start();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            throw new RalvalixException(RalvalixErrorKind.Other, "Could not start ffmpeg (" + ffmpeg + "): " + ex.Message);
        }

        var stderr = p.StandardError.ReadToEndAsync();
        // Both pipes are drained at once so that ffmpeg can't block on a full pipe buffer while
        // the loop waits for it to exit.
        var stdout = p.StandardOutput.ReadToEndAsync();

        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // The 30-minute cap is linked to the caller's token; the ct check below tells the two
            // causes apart.
            cts.CancelAfter(TimeSpan.FromMinutes(30));

            try
            {
                while (!p.HasExited)
                {
                    await Task.Delay(200, cts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                try { p.Kill(); } catch (InvalidOperationException) { }
                // The partial output file is removed on timeout or cancellation so that temp files
                // don't pile up.
                TryDelete(output);

                if (ct.IsCancellationRequested)
                {
                    throw; // the caller went away — let it cancel normally
                }

                throw new RalvalixException(RalvalixErrorKind.Other, "ffmpeg took too long to read the audio.");
            }
        }

        var err = await stderr.ConfigureAwait(false);
        await stdout.ConfigureAwait(false);

        // An empty output file counts as a failure even when the exit code is 0.
        if (p.ExitCode != 0 || !File.Exists(output) || new FileInfo(output).Length == 0)
        {
            TryDelete(output);
            // The last non-blank line of stderr usually holds ffmpeg's error; the exit code is
            // used when stderr is empty.
            var hint = err.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? ("exit " + p.ExitCode);
            throw new RalvalixException(RalvalixErrorKind.Other, "ffmpeg could not read the audio: " + hint);
        }

        return output;
    }

    public static void TryDelete(string path)
    {
        try
        {
            if (path != null && File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
