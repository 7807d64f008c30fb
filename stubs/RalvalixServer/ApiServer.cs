// Stands in for the Ralvalix API: the endpoints and fields that RalvalixClient sends and reads,
// served from a folder of subtitle files. Speech alignment, speech recognition and machine
// translation are not rebuilt: /sync and /fix keep the timing, /transcribe answers one cue that
// says what it got, /translate marks each cue with the language asked for.
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RalvalixServer;

public sealed class ApiServer : IDisposable
{
    static readonly string[] Formats = { "srt", "vtt", "ass", "sub" };
    static readonly string[] ProParams = { "sdh", "clean", "dual" };
    static readonly string[] ProPaths = { "/translate", "/sync", "/fix", "/transcribe" };

    readonly HttpListener _listener = new HttpListener();
    readonly string _data;
    readonly HashSet<string> _free;
    readonly ConcurrentDictionary<string, bool> _pro = new ConcurrentDictionary<string, bool>();
    readonly ConcurrentDictionary<string, int> _served = new ConcurrentDictionary<string, int>();

    /// <summary>A port of 0 takes a free one.</summary>
    public ApiServer(int port, string dataFolder, IEnumerable<string> freeKeys)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUrl = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
        _data = dataFolder;
        _free = new HashSet<string>(freeKeys);
        _listener.Prefixes.Add(BaseUrl + "/");
    }

    public string BaseUrl { get; }

    /// <summary>Each request's method and path, in the order they came.</summary>
    public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

    /// <summary>Makes a key Pro. Only a test's own call does this.</summary>
    public void AddProKey(string key) => _pro[key] = true;

    public void Start()
    {
        _listener.Start();
        Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = await _listener.GetContextAsync();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
                {
                    return;
                }
                _ = Task.Run(() => Handle(ctx));
            }
        });
    }

    public void Dispose() => _listener.Close();

    void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        string path = req.Url.AbsolutePath;
        Requests.Enqueue(req.HttpMethod + " " + path);
        var q = req.QueryString;
        string key = q["key"] ?? "";
        bool pro = _pro.ContainsKey(key);
        try
        {
            if (!pro && !_free.Contains(key))
                Reply(ctx, 403, Message("Invalid API key"));
            else if (req.HttpMethod == "GET" && path == "/search")
                Search(ctx, q, key);
            else if (req.HttpMethod == "GET" && path.StartsWith("/c/", StringComparison.Ordinal))
            {
                if (!pro && ProParams.Any(p => q[p] != null))
                    Reply(ctx, 403, Message("Requested feature is a paid feature"));
                else
                    Subtitle(ctx, req.Url);
            }
            else if (!pro && ProPaths.Contains(path))
                Reply(ctx, 403, Message("Requested feature is a paid feature"));
            else if (req.HttpMethod == "GET" && path == "/translate")
                Translate(ctx, q);
            else if (req.HttpMethod == "POST" && (path == "/sync" || path == "/fix" || path == "/transcribe"))
                Upload(ctx, path, q);
            else
                Reply(ctx, 404, Message("not found"));
        }
        catch (Exception e)
        {
            Reply(ctx, 500, Message(e.Message));
        }
    }

    static byte[] Message(string message) => JsonSerializer.SerializeToUtf8Bytes(new { message });

    static void Reply(HttpListenerContext ctx, int status, byte[] body, string type = "application/json")
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body, 0, body.Length);
        ctx.Response.Close();
    }

    static void ReplyText(HttpListenerContext ctx, string text) => Reply(ctx, 200, Encoding.UTF8.GetBytes(text), "text/plain; charset=utf-8");

    /// <summary>A subtitle file named «release.lang[.hi].format».</summary>
    sealed record Sub(string Title, string File, string Release, string Lang, bool Hi, string Format)
    {
        public string Id => Title + "/" + File;
    }

    IEnumerable<Sub> Subs(string title)
    {
        string dir = Path.Combine(_data, title);
        if (!Regex.IsMatch(title, "^[A-Za-z0-9-]+$") || !Directory.Exists(dir))
            yield break;
        foreach (var file in Directory.GetFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
        {
            var parts = Path.GetFileName(file).Split('.');
            int i = parts.Length - 2;
            bool hi = i > 0 && parts[i] == "hi";
            if (hi)
                i--;
            if (i >= 1 && Formats.Contains(parts[^1]) && Regex.IsMatch(parts[i], "^[a-z]{2}$"))
                yield return new Sub(title, Path.GetFileName(file), string.Join(".", parts.Take(i)), parts[i], hi, parts[^1]);
        }
    }

    static string Display(string lang) => CultureInfo.GetCultureInfo(lang).EnglishName;

    void Search(HttpListenerContext ctx, System.Collections.Specialized.NameValueCollection q, string key)
    {
        string anime = new[] { "anilist", "anidb", "mal", "kitsu" }.FirstOrDefault(k => q[k] != null);
        string title = anime != null ? anime + "-" + q[anime] : q["id"] ?? "";
        string language = q["language"];
        string video = q["video"] ?? "";
        string episode = q["episode"] == null ? null
            : (anime != null ? "" : "S0*" + q["season"]) + "E0*" + q["episode"] + @"(?!\d)";
        var all = Subs(title).Where(s => episode == null || Regex.IsMatch(s.Release, episode, RegexOptions.IgnoreCase)).ToList();
        string site = Site(ctx);
        var rows = new List<object>();
        foreach (var s in all.Where(s => language == null || s.Lang == language))
        {
            var reasons = new List<string>();
            string hashFile = Path.Combine(_data, title, s.Release + ".hash");
            if (q["hash"] != null && File.Exists(hashFile)
                && string.Equals(File.ReadAllText(hashFile).Trim(), q["hash"], StringComparison.OrdinalIgnoreCase))
                reasons.Add("hash");
            if (video.Contains(s.Release, StringComparison.OrdinalIgnoreCase))
                reasons.Add("release");
            rows.Add(new
            {
                id = s.Id,
                url = site + "/c/" + s.Title + "/" + Uri.EscapeDataString(s.File) + "?key=" + Uri.EscapeDataString(key) + "&format=" + s.Format,
                language = s.Lang,
                display = Display(s.Lang),
                format = s.Format,
                source = "local",
                release = s.Release,
                fileName = s.File,
                isHearingImpaired = s.Hi,
                downloadCount = _served.GetValueOrDefault(s.Id),
                match = new { score = 50 + (reasons.Contains("hash") ? 40 : 0) + (reasons.Contains("release") ? 10 : 0), reasons },
            });
        }
        // A translation into the asked language, from a subtitle of the title in another one.
        var from = all.FirstOrDefault(s => language != null && s.Lang != language && s.Format != "sub");
        if (from != null)
        {
            rows.Add(new
            {
                id = "ai/" + from.Title + "/" + language,
                url = site + "/translate?key=" + Uri.EscapeDataString(key) + "&title=" + from.Title + "&src=" + Uri.EscapeDataString(from.File)
                      + "&lang=" + language + "&to=srt&format=srt",
                language,
                display = Display(language),
                format = "srt",
                source = "ai",
                ai = true,
            });
        }
        if (rows.Count == 0)
            Reply(ctx, 404, Message("no subtitles found"));
        else
            Reply(ctx, 200, JsonSerializer.SerializeToUtf8Bytes(rows));
    }

    static string Site(HttpListenerContext ctx) => ctx.Request.Url.GetLeftPart(UriPartial.Authority);

    /// <summary>The subtitle a /c/ link names, with the link's options applied.</summary>
    void Subtitle(HttpListenerContext ctx, Uri link)
    {
        var seg = link.AbsolutePath.Split('/');
        var sub = seg.Length == 4 ? Subs(seg[2]).FirstOrDefault(s => s.File == Uri.UnescapeDataString(seg[3])) : null;
        if (sub == null)
        {
            Reply(ctx, 404, Message("subtitle not found"));
            return;
        }
        _served.AddOrUpdate(sub.Id, 1, (_, n) => n + 1);
        var q = System.Web.HttpUtility.ParseQueryString(link.Query);
        string text = Read(sub);
        if (sub.Format == "sub" && q["to"] == "srt")
            text = SubtitleText.MicroDvdToSrt(text);
        else if (sub.Format != "srt")
        {
            ReplyText(ctx, text);
            return;
        }
        var cues = SubtitleText.Parse(text);
        string dual = q["dual"];
        var second = dual == null ? null
            : Subs(sub.Title).Where(s => s.Lang == dual && s.Format == "srt").OrderBy(s => s.Release != sub.Release).FirstOrDefault();
        var dualCues = second == null ? null : SubtitleText.Parse(Read(second));
        cues = SubtitleText.Apply(cues, q["plain"] == "1", int.TryParse(q["maxlines"], out var n) ? n : 0,
            double.TryParse(q["mindur"], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0,
            q["sdh"] == "strip", q["clean"] == "1", dualCues);
        ReplyText(ctx, SubtitleText.Write(cues));
    }

    string Read(Sub s) => File.ReadAllText(Path.Combine(_data, s.Title, s.File));

    void Translate(HttpListenerContext ctx, System.Collections.Specialized.NameValueCollection q)
    {
        var sub = Subs(q["title"] ?? "").FirstOrDefault(s => s.File == q["src"]);
        if (sub == null)
        {
            Reply(ctx, 404, Message("subtitle not found"));
            return;
        }
        var cues = SubtitleText.Parse(Read(sub));
        foreach (var c in cues)
            c.Lines[0] = "[" + q["lang"] + "] " + c.Lines[0];
        ReplyText(ctx, SubtitleText.Write(cues));
    }

    void Upload(HttpListenerContext ctx, string path, System.Collections.Specialized.NameValueCollection q)
    {
        var audio = new MemoryStream();
        ctx.Request.InputStream.CopyTo(audio);
        if (audio.Length == 0)
        {
            Reply(ctx, 400, Message("no audio uploaded"));
            return;
        }
        if (path == "/transcribe")
        {
            string srt = "1\n00:00:00,000 --> 00:00:05,000\nTranscribed " + audio.Length.ToString(CultureInfo.InvariantCulture)
                         + " bytes of " + (q["language"] ?? "unknown") + " audio into " + (q["translate"] ?? q["language"] ?? "its own language") + "\n";
            ReplyText(ctx, srt);
            return;
        }
        if (!Uri.TryCreate(q["url"], UriKind.Absolute, out var link) || !link.AbsolutePath.StartsWith("/c/", StringComparison.Ordinal))
            Reply(ctx, 400, Message("url must be a subtitle link"));
        else if (path == "/sync")
            Reply(ctx, 200, JsonSerializer.SerializeToUtf8Bytes(new { url = link.ToString() }));
        else
            Subtitle(ctx, link);
    }
}
