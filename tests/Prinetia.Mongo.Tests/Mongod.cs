/*
 * Runs the Node stub in stubs/mongod on a free port as one process shared by the "mongod" test
 * collection, waiting for its first output line before use and killing it afterwards. ExampleApp
 * points the example web app at it with a fresh database per instance.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Prinetia.Mongo.Tests;

/// <summary>
/// Starts stubs/mongod on a free port of this machine for the tests of one collection, and ends it after them.
/// </summary>
public sealed class Mongod : IDisposable
{
    private readonly Process _process;

    public Mongod()
    {
        Port = FreePort();
        var root = AppContext.BaseDirectory;
        // Walks up from the test output directory until the stub folder appears, throwing once the
        // filesystem root is passed.
        while (!File.Exists(Path.Combine(root, "stubs", "mongod", "server.js")))
            root = Path.GetDirectoryName(root) ?? throw new InvalidOperationException("stubs/mongod/server.js is not above the tests");
        _process = Process.Start(new ProcessStartInfo("node", $"server.js {Port}")
        {
            WorkingDirectory = Path.Combine(root, "stubs", "mongod"),
            RedirectStandardOutput = true,
        })!;
        // A first stdout line signals the stub is ready; null means its output ended before any
        // line.
        if (_process.StandardOutput.ReadLine() is null)
            throw new InvalidOperationException("stubs/mongod did not start; run npm ci --prefix stubs/mongod");
    }

    public int Port { get; }

    public static int FreePort()
    {
        // Port 0 lets the OS choose a port, which is read back and released for node to bind.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public string ConnectionString => $"mongodb://localhost:{Port}";

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

[CollectionDefinition("mongod")]
public class MongodCollection : ICollectionFixture<Mongod>;

/// <summary>
/// The example web app with its settings overridden, on a database of its own.
/// </summary>
public sealed class ExampleApp(string connectionString, string check = "true") : WebApplicationFactory<Program>
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("mongo:connection_string", connectionString);
        // Format N gives 32 hex digits without hyphens, so each app instance has its own database.
        builder.UseSetting("mongo:database", $"test_{Guid.NewGuid():N}");
        builder.UseSetting("mongo:check", check);
    }
}
