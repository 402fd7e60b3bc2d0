/*
 * Tests a local discovery HTTP listener on loopback port 17865, the loading and server selection
 * of BorgSettings, and the startup of BorgContext. Every test class derives from AgentTest, whose
 * constructor resets a temporary data folder. WriteConfig then places a settings file where
 * BorgSettings reads it. Requests go out through Send, and AssertPortFree confirms that a disposed
 * or exited agent released the port.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

// The tests share port 17865 and the XDG_DATA_HOME variable, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WarPOSBorg.Tests;

public abstract class AgentTest
{
    // Under Mono the local application data folder follows XDG_DATA_HOME: each test starts it empty.
    protected AgentTest()
    {
        var folder = Path.Combine(Path.GetTempPath(), "WarPOSBorg.Tests");
        // The recursive delete removes any config left by an earlier test, so Load sees no file
        // unless the current test writes one.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(folder).FullName);
    }

    // Sent from the thread pool: WinForms objects leave a synchronization context with no loop here.
    protected static HttpResponseMessage Send(string method, string path, string? origin)
        => Task.Run(async () =>
        {
            var request = new HttpRequestMessage(new HttpMethod(method), "http://127.0.0.1:17865" + path);
            // With a null origin no Origin header is sent, and the theory below expects Forbidden
            // for that case.
            if (origin != null) request.Headers.Add("Origin", origin);
            using var client = new HttpClient();
            return await client.SendAsync(request);
        }).Result;

    protected static void WriteConfig(string json)
    {
        Directory.CreateDirectory(BorgSettings.Folder);
        File.WriteAllText(BorgSettings.FilePath, json);
    }

    protected static void AssertPortFree()
    {
        // Start throws if anything still holds the port, so the test fails by exception and needs
        // no assertion.
        var probe = new TcpListener(IPAddress.Loopback, 17865);
        probe.Start();
        probe.Stop();
    }
}

public class LocalDiscoveryTests : AgentTest
{
    [Fact]
    public void StatusAnswersAllowedOriginWithAgentIdAndDisposeFreesPort()
    {
        // The using block ends before AssertPortFree, so the port check runs only after Dispose.
        using (var discovery = new LocalDiscovery("agente-1"))
        {
            discovery.Start();
            Assert.True(discovery.Running);
            var response = Send("GET", "/status", "https://pruebas.gimnasio.example");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("https://pruebas.gimnasio.example",
                response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            // The body is compared as an exact string, so property order and spacing matter, not
            // just the values.
            Assert.Equal("{\"ok\":true,\"agentId\":\"agente-1\",\"version\":\"2.0\",\"app\":\"WarPOS-borg\"}",
                response.Content.ReadAsStringAsync().Result);
        }
        AssertPortFree();
    }

    [Theory]
    [InlineData("GET", "/status", "https://servidor.example", HttpStatusCode.OK)]
    [InlineData("GET", "/status", "http://localhost:5173", HttpStatusCode.OK)]
    [InlineData("GET", "/status", null, HttpStatusCode.Forbidden)]
    [InlineData("GET", "/status", "https://localhost", HttpStatusCode.Forbidden)]
    [InlineData("GET", "/otra", "http://localhost", HttpStatusCode.NotFound)]
    [InlineData("POST", "/status", "http://localhost", HttpStatusCode.NotFound)]
    [InlineData("OPTIONS", "/otra", "http://localhost", HttpStatusCode.NoContent)]
    public void AnswersByOriginMethodAndPath(string method, string path, string? origin, HttpStatusCode expected)
    {
        using var discovery = new LocalDiscovery("agente-1");
        discovery.Start();
        var response = Send(method, path, origin);
        Assert.Equal(expected, response.StatusCode);
        // Only the OPTIONS cases check the Allow-Methods header.
        if (method == "OPTIONS")
            Assert.Equal("GET, OPTIONS", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
    }

    [Fact]
    public void TakenPortLeavesItNotRunningWithTheError()
    {
        // Holding the port first makes Start fail, and the test expects that failure in Running
        // and Status rather than as an exception.
        var holder = new TcpListener(IPAddress.Loopback, 17865);
        holder.Start();
        try
        {
            using var discovery = new LocalDiscovery("agente-1");
            discovery.Start();
            Assert.False(discovery.Running);
            Assert.StartsWith("No disponible", discovery.Status);
        }
        finally { holder.Stop(); }
    }
}

public class BorgSettingsTests : AgentTest
{
    static BorgSettings LoadFrom(string json)
    {
        WriteConfig(json);
        return BorgSettings.Load();
    }

    [Fact]
    public void OldKeyBecomesLocalKeyAndUnknownServerBecomesLocal()
    {
        // The old ClaveConexion value moves to ClaveLocal, and a server name outside the known
        // ones falls back to local.
        var loaded = LoadFrom("{\"ClaveConexion\":\"k\",\"ServidorActivo\":\"otro\"}");
        Assert.Equal(("k", "local"), (loaded.ClaveLocal, loaded.ServidorActivo));
    }

    [Theory]
    [InlineData("{")]
    [InlineData("null")]
    public void UnusableFileGivesDefaults(string json)
    {
        var loaded = LoadFrom(json);
        Assert.Equal((1, "", "local"), (loaded.Puesto, loaded.AgenteId, loaded.ServidorActivo));
    }

    [Theory]
    [InlineData("local", "l", "http://localhost/wpos/borg/", "Localhost")]
    [InlineData("trinet", "t", "https://pruebas.gimnasio.example/wpos/borg/", "Trinet")]
    [InlineData("personalizado", "p", "https://mio.example/", "Personalizado")]
    public void ActiveServerPicksKeyUrlAndName(string server, string key, string url, string name)
    {
        // Each key is a distinct letter, so the expected key shows which branch was taken. For
        // example, trinet gives t, while personalizado gives p and takes its URL from
        // UrlPersonalizada.
        var settings = new BorgSettings
        {
            ServidorActivo = server, ClaveLocal = "l", ClaveTrinet = "t", ClavePersonalizada = "p",
            UrlPersonalizada = "https://mio.example/"
        };
        Assert.Equal((key, url, name), (settings.ClaveActiva, settings.ApiActiva, settings.NombreServidor));
    }
}

public class BorgContextTests : AgentTest
{
    static string StatusAgentId()
        => JsonDocument.Parse(Send("GET", "/status", "http://localhost").Content.ReadAsStringAsync().Result)
            .RootElement.GetProperty("agentId").GetString()!;

    [Fact]
    public void AnswersWithTheConfiguredIdOrKeepsANewOne()
    {
        WriteConfig("{\"AgenteId\":\"configurado\"}");
        // Constructing the context alone is enough to start answering /status.
        var context = new BorgContext();
        Assert.Equal("configurado", StatusAgentId());
        // Exiting releases the port so the second context can bind it.
        context.ExitThread();

        // With no file the context creates a fresh id, and reloading the settings shows it was
        // saved.
        File.Delete(BorgSettings.FilePath);
        context = new BorgContext();
        var id = StatusAgentId();
        context.ExitThread();
        Assert.NotEmpty(id);
        Assert.Equal(id, BorgSettings.Load().AgenteId);
        AssertPortFree();
    }
}
