using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;

namespace PosPrinterService.Tests;

/// <summary>A network printer of the test's own: a listener on a free loopback port.</summary>
internal sealed class TestPrinter : IDisposable
{
    public static readonly Encoding Cp1251 = CodePagesEncodingProvider.Instance.GetEncoding(1251)!;

    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public TestPrinter() => _listener.Start();

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>The bytes of the next connection.</summary>
    public async Task<byte[]> ReceiveAsync()
    {
        var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token;
        using var client = await _listener.AcceptTcpClientAsync(timeout);
        var bytes = new MemoryStream();
        await client.GetStream().CopyToAsync(bytes, timeout);
        return bytes.ToArray();
    }

    public async Task<string> ReceiveTextAsync() => Cp1251.GetString(await ReceiveAsync());

    public void Dispose() => _listener.Stop();

    /// <summary>A port nothing listens on, for a printer that is off.</summary>
    public static int ClosedPort()
    {
        using var printer = new TestPrinter();
        return printer.Port;
    }

    /// <summary>The service as Program builds it, with these settings over appsettings.json.</summary>
    public static WebApplicationFactory<Program> Service(params (string Key, object Value)[] settings) =>
        new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.ConfigureAppConfiguration((_, config) =>
            config.AddInMemoryCollection(settings.Select(s => new KeyValuePair<string, string?>(s.Key, s.Value.ToString())))));

    /// <summary>Settings for a network printer under this key.</summary>
    public static (string, object)[] Network(string key, int port, string renderMode = "Text") => new (string, object)[]
    {
        ($"Printing:Printers:{key}:Connection", "Network"),
        ($"Printing:Printers:{key}:Ip", "127.0.0.1"),
        ($"Printing:Printers:{key}:Port", port),
        ($"Printing:Printers:{key}:RenderMode", renderMode),
    };
}
