// Stand-in for the three web services the plugin talks to: the tournament page, the package's
// version list and the match-log upload. Usage: WebServer <port> <page.json> <version> <log folder>
// page.json holds the page with plain playlist/swapper JSON in place of each share code; they are
// turned into codes (gzip, then URL-safe base64) the way Updater.Decode reads them.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

static class WebServer
{
    static void Main(string[] args)
    {
        var port = args[0]; var pagePath = args[1]; var version = args[2]; var folder = args[3];
        Directory.CreateDirectory(folder);
        var l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + port + "/");
        l.Start();
        Console.WriteLine("serving on http://127.0.0.1:" + port);
        while (true)
        {
            var c = l.GetContext();
            var (code, body) = Answer(c.Request, pagePath, version, folder);
            Console.WriteLine(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + " -> " + code);
            var b = Encoding.UTF8.GetBytes(body);
            c.Response.StatusCode = code;
            c.Response.ContentType = "application/json";
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }
    }

    static (int, string) Answer(HttpListenerRequest r, string pagePath, string version, string folder)
    {
        if (r.HttpMethod == "POST") return Store(new StreamReader(r.InputStream).ReadToEnd(), folder);
        if (r.Url.AbsolutePath.StartsWith("/api/experimental/package/"))
            return (200, new JObject { ["latest"] = new JObject { ["version_number"] = version } }.ToString());
        var page = JObject.Parse(File.ReadAllText(pagePath));
        foreach (var pool in page["pools"] is JObject pools ? pools.Properties() : new JProperty[0])
            foreach (var part in new[] { "playlist", "swapper" })
                if (pool.Value[part] is JObject plain) pool.Value[part] = new JObject { ["code"] = Code(plain.ToString()) };
        return (200, page.ToString());
    }

    static string Code(string json)
    {
        var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(Encoding.UTF8.GetBytes(json));
        return Convert.ToBase64String(ms.ToArray()).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    // A match log: JSON with steam, pc, meta, logz, sig and v, where logz is base64 of gzip.
    static (int, string) Store(string body, string folder)
    {
        try
        {
            var j = JObject.Parse(body);
            foreach (var f in new[] { "steam", "pc", "meta", "logz", "sig", "v" })
                if (j[f] == null) return (400, "{\"error\":\"no " + f + "\"}");
            using (var gz = new GZipStream(new MemoryStream(Convert.FromBase64String((string)j["logz"])), CompressionMode.Decompress))
                gz.CopyTo(Stream.Null);
            var file = Path.Combine(folder, DateTime.UtcNow.Ticks + ".json");
            File.WriteAllText(file, body);
            return (200, "{\"ok\":true}");
        }
        catch (Exception e) { return (400, "{\"error\":\"" + e.GetType().Name + "\"}"); }
    }
}
