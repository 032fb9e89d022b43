// Stand-in for the web the mod reaches (not reachable from these machines), on loopback only:
// mod package pages that name an icon (og:image), the icons themselves as PNGs made from their path,
// and the OpenAI Images API (POST /v1/images/generations with a bearer key), answering with a PNG
// made from the prompt as b64_json.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Web;

public sealed class WebStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _imageRequests;

    public WebStandIn(int port)
    {
        Address = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Address);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Address { get; }
    /// <summary>How many Images API requests were answered.</summary>
    public int ImageRequests => _imageRequests;

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception error) when (error is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        string path = request.Url!.AbsolutePath;
        Console.WriteLine($"[web] {request.HttpMethod} {path}");
        try
        {
            if (request.HttpMethod == "GET" && path.StartsWith("/mods/"))
            {
                string name = WebUtility.HtmlEncode(path["/mods/".Length..]);
                Reply(context, 200, "text/html", Encoding.UTF8.GetBytes(
                    $"<!doctype html><html><head><title>{name}</title><meta property=\"og:image\" content=\"/icons/{name}.png\"></head><body><h1>{name}</h1></body></html>"));
            }
            else if (request.HttpMethod == "GET" && path.StartsWith("/icons/") && path.EndsWith(".png"))
                Reply(context, 200, "image/png", Picture(path, 64));
            else if (request.HttpMethod == "POST" && path == "/v1/images/generations")
                Generate(context);
            else
                Reply(context, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
        }
        catch (Exception error)
        {
            Reply(context, 500, "text/plain", Encoding.UTF8.GetBytes(error.Message));
        }
    }

    private void Generate(HttpListenerContext context)
    {
        string authorization = context.Request.Headers["Authorization"] ?? "";
        // Any non-empty bearer key is accepted; the real API rejects keys it does not know.
        if (!authorization.StartsWith("Bearer ") || authorization.Length <= "Bearer ".Length)
        {
            Reply(context, 401, "application/json", Encoding.UTF8.GetBytes("{\"error\":{\"message\":\"Missing bearer key.\"}}"));
            return;
        }
        using var reader = new StreamReader(context.Request.InputStream);
        using JsonDocument body = JsonDocument.Parse(reader.ReadToEnd());
        string prompt = body.RootElement.GetProperty("prompt").GetString() ?? "";
        Interlocked.Increment(ref _imageRequests);
        // The model, size and count in the request are ignored: there is always one 256-pixel PNG
        // as b64_json. The real API honours the requested size and count.
        string answer = JsonSerializer.Serialize(new { created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), data = new[] { new { b64_json = Convert.ToBase64String(Picture(prompt, 256)) } } });
        Reply(context, 200, "application/json", Encoding.UTF8.GetBytes(answer));
    }

    /// <summary>A square picture whose two colours and split come from the text's hash.</summary>
    private static byte[] Picture(string text, int size)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(text));
        var pixels = new byte[size * size * 4];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                int offset = x * hash[6] / 255 + y > size ? 3 : 0;
                int i = (y * size + x) * 4;
                pixels[i] = hash[offset];
                pixels[i + 1] = hash[offset + 1];
                pixels[i + 2] = hash[offset + 2];
                pixels[i + 3] = 255;
            }
        return BoneMenuOrganizer.ModImageService.EncodePng(size, size, pixels);
    }

    private static void Reply(HttpListenerContext context, int status, string type, byte[] body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = type;
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    public void Dispose() => _listener.Close();
}
