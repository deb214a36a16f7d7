/*
 * Runs a small HTTP file server on a free loopback port and records every decoded path it is asked
 * for. Each request path maps onto a server folder under a per-instance root, and anything missing
 * gets a 404. datei and manifest publish content there as single-entry zips and return manifest
 * entries carrying the SHA-256 of the unzipped text; release publishes a three-file version. The
 * constructor starts serving and repoints the shared Stuff fields. Dispose closes the listener,
 * which ends the serve loop, and deletes the root with everything the tests wrote.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DravoTix.Tests;

/// <summary>
/// Serves a release folder on 127.0.0.1 in the layout the setup reads, <c>Stuff.url/phase/path.zip</c>,
/// and points Stuff.url and Stuff.tempPath at itself. The tests share these statics, so they
/// run one after another.
/// </summary>
sealed class TestServer : IDisposable
{
    /// <summary>
    /// One fresh folder per instance holds the server files, the temp folder and the install
    /// folders alike, so a single recursive delete cleans up.
    /// </summary>
    public readonly string wurzel = Path.Combine(Path.GetTempPath(), "DravoTix.Tests", Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Appended under a lock by the serve loop, whose continuations run off the test thread.
    /// </summary>
    public readonly List<string> anfragen = new();
    readonly HttpListener listener = new();

    public TestServer()
    {
        // Binding port 0 lets the OS pick a free port, which is released at once so HttpListener
        // can take it.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // No trailing slash, since requests are formed as url/phase/path.zip.
        Stuff.url = $"http://127.0.0.1:{port}";
        Stuff.tempPath = Path.Combine(wurzel, "temp");
        // Not awaited: the loop runs until Dispose closes the listener.
        _ = bedienen();
    }

    /// <summary>
    /// Returns only the path; the app folder is not created here.
    /// </summary>
    public string ordner(string name) => Path.Combine(wurzel, name, "app");

    /// <summary>
    /// Puts one file as a zip on the server and returns its manifest entry.
    /// </summary>
    public Datei datei(ReleasePhase phase, string path, int version, string inhalt)
    {
        string zip = Path.Combine(wurzel, "server", phase.ToString(), path + ".zip");
        Directory.CreateDirectory(Path.GetDirectoryName(zip)!);
        // ZipArchiveMode.Create refuses an existing file, so republishing needs the old zip gone,
        // as when the update tests replace the manifest.
        File.Delete(zip);
        using (var archiv = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archiv.CreateEntry(path).Open()))
        {
            writer.Write(inhalt);
        }
        // Lowercase hex computed over the UTF-8 text, that is the unzipped content, not the zip.
        var hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(inhalt))).ToLowerInvariant();
        return new Datei(path, version, hash, "", 0);
    }

    public void manifest(ReleasePhase phase, params Datei[] dateien)
    {
        var manifest = new Manifest { appName = "DorreTec", phase = phase, files = dateien.ToList() };
        // The manifest is itself published as a version-1 file named Manifest.dateiName, so the
        // installer fetches it like any other zip.
        datei(phase, Manifest.dateiName, 1, JsonSerializer.Serialize(manifest));
    }

    /// <summary>
    /// A release of the setup, the application and one file in a subfolder, each in version 1.
    /// </summary>
    public Datei[] release(ReleasePhase phase)
    {
        Datei[] dateien =
        [
            datei(phase, "DorreTec2.exe", 1, "Setup 1"),
            datei(phase, Stuff.executeExeName, 1, "Anwendung 1"),
            datei(phase, "lib/Daten.dll", 1, "Daten 1")
        ];
        manifest(phase, dateien);
        return dateien;
    }

    async Task bedienen()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // Closing the listener makes this throw, which is how the loop ends.
                context = await listener.GetContextAsync();
            }
            catch
            {
                return;
            }
            // For example /Produktion/lib/Daten.dll.zip maps to
            // server/Produktion/lib/Daten.dll.zip under the root.
            string pfad = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
            lock (anfragen)
            {
                anfragen.Add(pfad);
            }
            string datei = Path.Combine(wurzel, "server", pfad.TrimStart('/'));
            if (File.Exists(datei))
            {
                byte[] inhalt = File.ReadAllBytes(datei);
                context.Response.ContentLength64 = inhalt.Length;
                await context.Response.OutputStream.WriteAsync(inhalt);
            }
            else
            {
                // Missing files get 404 with no body, which the failure tests rely on.
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        listener.Close();
        if (Directory.Exists(wurzel))
        {
            Directory.Delete(wurzel, true);
        }
    }
}
