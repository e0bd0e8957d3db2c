using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace SelteVik;

/// <summary>
/// The loopback end of the Google sign-in: the browser comes back to ReturnUri with a code that
/// the service exchanges only together with Verifier, which never leaves this PC.
/// </summary>
internal sealed class GoogleBrowserLogin : IDisposable
{
    private readonly HttpListener listener = new();

    public GoogleBrowserLogin()
    {
        // HttpListener cannot pick a port itself, so a socket bound to port 0 finds a free one.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        ReturnUri = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(ReturnUri);
        listener.Start();
        Verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        Challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(Verifier)));
        State = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
    }

    public string ReturnUri { get; }
    public string Verifier { get; }
    public string Challenge { get; }
    public string State { get; }

    public async Task<string> WaitForCodeAsync(CancellationToken cancellation)
    {
        var context = await listener.GetContextAsync().WaitAsync(cancellation);
        var query = context.Request.QueryString;
        var page = Encoding.UTF8.GetBytes($"<!doctype html><meta charset=\"utf-8\"><title>SelteVik</title><p>{L.T("Anda boleh menutup halaman ini dan kembali ke SelteVik.")}</p>");
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = page.Length;
        context.Response.OutputStream.Write(page, 0, page.Length);
        context.Response.Close();
        // A redirect without this sign-in's state was not started by it, so its code is not taken.
        if (query["state"] != State) throw JalroliaAccount.GoogleError("google_failed");
        if (query["error"] is { } error) throw JalroliaAccount.GoogleError(error);
        return query["code"] ?? throw JalroliaAccount.GoogleError("google_failed");
    }

    public void Dispose() => listener.Close();
}
