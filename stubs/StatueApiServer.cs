/*
 * Stand-in for the statue API server: POST /statue stores the uploaded PNG under the next id and
 * answers that id; GET /statue/<id>.png serves it. Listens on the address it is given, which runs
 * point at this machine. See README.md.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

public sealed class StatueApiServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly ConcurrentDictionary<int, byte[]> images = new ConcurrentDictionary<int, byte[]>();
    int lastId;

    public StatueApiServer(string address)
    {
        listener.Prefixes.Add(address.TrimEnd('/') + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); } catch (Exception) { return; }
            try { Answer(context); } catch (Exception) { } finally { context.Response.Close(); }
        }
    }

    void Answer(HttpListenerContext context)
    {
        string path = context.Request.Url.AbsolutePath;
        byte[] body = null;
        if (context.Request.HttpMethod == "POST" && path == "/statue")
        {
            var upload = new MemoryStream();
            context.Request.InputStream.CopyTo(upload);
            int id = Interlocked.Increment(ref lastId);
            images[id] = upload.ToArray();
            body = Encoding.UTF8.GetBytes(id.ToString());
        }
        else if (context.Request.HttpMethod == "GET")
        {
            Match match = Regex.Match(path, "^/statue/([0-9]+)\\.png$");
            if (match.Success && int.TryParse(match.Groups[1].Value, out int id)) images.TryGetValue(id, out body);
            context.Response.ContentType = "image/png";
        }
        if (body == null) { context.Response.StatusCode = 404; return; }
        context.Response.OutputStream.Write(body, 0, body.Length);
    }

    public void Dispose() { listener.Close(); }
}
