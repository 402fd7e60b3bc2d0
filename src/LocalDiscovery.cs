using System.Net;
using System.Text.Json;

namespace WarPOSBorg;

sealed class LocalDiscovery : IDisposable
{
    readonly string agentId;
    readonly HttpListener listener = new();
    readonly CancellationTokenSource cancellation = new();
    Task? worker;
    /// <summary>
    /// Holds its initial text until Start runs, then either the listening address or the failure
    /// message.
    /// </summary>
    public string Status { get; private set; } = "Sin iniciar";
    public bool Running => listener.IsListening;

    public LocalDiscovery(string agentId) => this.agentId = agentId;

    public void Start()
    {
        // If adding the prefix or starting fails, for example because the port is taken, no worker
        // starts and Running stays false.
        try
        {
            listener.Prefixes.Add("http://127.0.0.1:17865/");
            listener.Start();
            Status = "Disponible en 127.0.0.1:17865";
            worker = Task.Run(ServeAsync);
        }
        catch (Exception exception) { Status = "No disponible: " + exception.Message; }
    }

    static bool AllowedOrigin(string? origin)
        => origin is "https://pruebas.gimnasio.example" or "https://servidor.example"
            || (Uri.TryCreate(origin, UriKind.Absolute, out var uri)
                && uri.Scheme == Uri.UriSchemeHttp
                && uri.Host == "localhost");

    async Task ServeAsync()
    {
        while (listener.IsListening && !cancellation.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (HttpListenerException) { break; }
            catch (ObjectDisposedException) { break; }
            // The task is not awaited, so a slow response does not delay accepting the next
            // request.
            _ = Task.Run(() => Respond(context));
        }
    }

    void Respond(HttpListenerContext context)
    {
        try
        {
            var request = context.Request;
            var response = context.Response;
            var origin = request.Headers["Origin"];
            if (string.IsNullOrEmpty(origin) || !AllowedOrigin(origin))
            {
                response.StatusCode = 403;
                response.Close();
                return;
            }
            response.Headers["Access-Control-Allow-Origin"] = origin;
            response.Headers["Vary"] = "Origin";
            // The exact origin is echoed, with Vary so caches key on it, and the private-network
            // header lets pages reach this loopback address.
            response.Headers["Access-Control-Allow-Private-Network"] = "true";
            response.Headers["Cache-Control"] = "no-store";
            if (request.HttpMethod == "OPTIONS")
            {
                response.Headers["Access-Control-Allow-Methods"] = "GET, OPTIONS";
                response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
                response.StatusCode = 204;
                response.Close();
                return;
            }
            if (request.HttpMethod != "GET" || request.Url?.AbsolutePath != "/status")
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }
            var body = JsonSerializer.SerializeToUtf8Bytes(new
            {
                ok = true,
                agentId,
                version = "2.0",
                app = "WarPOS-borg"
            });
            response.ContentType = "application/json; charset=utf-8";
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
        catch
        {
            // A failure mid-response aborts the connection instead of leaving the exception in the
            // unobserved task.
            try { context.Response.Abort(); } catch { /* connection already closed */ }
        }
    }

    public void Dispose()
    {
        cancellation.Cancel();
        try { listener.Stop(); } catch { /* listener was not started */ }
        listener.Close();
        cancellation.Dispose();
    }
}
