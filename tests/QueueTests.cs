/*
 * Drives the shared StudioWindow and StudioQueue against the queue whose address and key
 * WindowDriver reads from the environment: sending files and folders, resumed and checked uploads,
 * the job list, downloads, folder watching, refusals and the LAN search. Window tests call private
 * handlers on the UI thread through WindowDriver, then Wait until the busy flag clears, closing
 * any dialog on the way. Jobs stay on the server between tests, so each test finds its own by a
 * fresh GUID file name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class QueueTests
{
    /// <summary>
    /// Every test shares one window, so the constructor restores the address and key that the
    /// refusals test leaves wrong.
    /// </summary>
    private readonly WindowDriver window = WindowDriver.Shared;

    public QueueTests() { window.Connect(WindowDriver.Url, WindowDriver.Key); }

    private static async Task<Dictionary<string, object>> Job(StudioQueue queue, string name)
    {
        // Single throws unless exactly one job has the name, which the GUID names keep unique.
        return (await queue.ListJobs()).Cast<Dictionary<string, object>>().Single(j => (string)j["name"] == name);
    }

    private static async Task<Dictionary<string, object>> WhenDone(StudioQueue queue, string name)
    {
        // Polls up to 101 times, 200 ms apart, about 20 seconds, then returns the last answer even
        // if the job is not done.
        for (int tries = 0; ; tries++)
        {
            var job = await Job(queue, name);
            if ((string)job["state"] == "done" || tries == 100) return job;
            await Task.Delay(200);
        }
    }

    [Fact]
    public void SendFiles_QueuesEachFileAndListsTheOneThatFails()
    {
        var folder = WindowDriver.NewFolder();
        string big = WindowDriver.NewVideo(folder, 2500000), small = WindowDriver.NewVideo(folder, 1000), empty = Path.Combine(folder, "vacío.mp4");
        File.WriteAllBytes(empty, new byte[0]);
        string shown = null;
        window.On(() => window.Field<ComboBox>("format").SelectedItem = "MKV");
        // The cast keeps the array as one argument; uncast, params would take it as the argument
        // list itself.
        window.Call("Send", (object)new[] { big, empty, small });
        // The empty file is the one that fails, so a dialog opens whose title is caught before
        // Wait closes it.
        window.Wait(dialog => shown = dialog.Text);

        Assert.Equal("Archivos con incidencias", shown);
        Assert.Equal("2 en cola · 1 con incidencias", window.Status);
        foreach (var file in new[] { big, small })
            Assert.Equal("mkv", window.Rows(Path.GetFileName(file)).Single()[1]);
    }

    [Fact]
    public void SendFolder_TakesEveryMp4OnceAndSkipsLinks()
    {
        string folder = WindowDriver.NewFolder(), outside = WindowDriver.NewFolder();
        string nested = WindowDriver.NewVideo(Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName, 100);
        string upper = Path.ChangeExtension(WindowDriver.NewVideo(folder, 100), ".MP4");
        File.Move(Path.ChangeExtension(upper, ".mp4"), upper);
        File.WriteAllText(Path.Combine(folder, "notas.txt"), "no es un vídeo");
        string linked = WindowDriver.NewVideo(outside, 100);
        // One link points at a file outside the folder, the other at the whole outside folder;
        // creating them needs the ln command.
        System.Diagnostics.Process.Start("ln", "-s " + linked + " " + Path.Combine(folder, "enlace.mp4")).WaitForExit();
        System.Diagnostics.Process.Start("ln", "-s " + outside + " " + Path.Combine(folder, "enlace")).WaitForExit();

        // The upper-case file is sent inside the folder and on its own yet counts once: 2 jobs,
        // the nested file and the .MP4 one.
        window.Call("Send", (object)new[] { folder, upper });
        window.Wait();

        Assert.Equal("2 en cola · 0 con incidencias", window.Status);
        Assert.Single(window.Rows(Path.GetFileName(nested)));
        Assert.Single(window.Rows(Path.GetFileName(upper)));
        Assert.Empty(window.Rows(Path.GetFileName(linked)));

        window.Call("Send", (object)new[] { Path.Combine(folder, "notas.txt") });
        window.Wait();
        Assert.Equal("La selección no contiene archivos MP4.", window.Status);
    }

    [Fact]
    public async Task Upload_ResumesFromTheServersReceivedCount()
    {
        // The expected 33, 66, 100 assume a 1048576-byte server chunk, a third of this file each.
        string file = WindowDriver.NewVideo(WindowDriver.NewFolder(), 3 * 1048576);
        using (var queue = new StudioQueue(WindowDriver.Url, WindowDriver.Key))
        {
            int chunk = await queue.ChunkSize();
            // Throwing from the first progress report above zero leaves the job uploading with
            // part of the file on the server.
            await Assert.ThrowsAsync<OperationCanceledException>(() => queue.Upload(file, "webm", chunk, percent => { if (percent > 0) throw new OperationCanceledException(); }));
            var percents = new List<int>();
            // The server refuses any offset other than its received count, so ending at exactly 3
            // MiB shows this call continued the same job rather than starting over.
            await queue.Upload(file, "webm", chunk, percents.Add);

            Assert.Equal(new[] { 33, 66, 100 }, percents);
            var job = await Job(queue, Path.GetFileName(file));
            Assert.Equal(3 * 1048576, Convert.ToInt64(job["received"]));
            Assert.NotEqual("uploading", job["state"]);
        }
    }

    [Fact]
    public async Task RefreshJobs_ShowsStateUploadAndConversionOfEachJob()
    {
        string file = WindowDriver.NewVideo(WindowDriver.NewFolder(), 2 * 1048576);
        // Stopping after the first of two 1 MiB chunks leaves the server at half the file: upload
        // 50 %, conversion 0 %.
        using (var queue = new StudioQueue(WindowDriver.Url, WindowDriver.Key))
            await Assert.ThrowsAsync<OperationCanceledException>(() => queue.Upload(file, "mov", 1048576, percent => { if (percent > 0) throw new OperationCanceledException(); }));

        window.Click("Actualizar cola");
        window.Wait();

        Assert.Equal(new[] { Path.GetFileName(file), "mov", "Subida pendiente", "50 %", "0 %" }, window.Rows(Path.GetFileName(file)).Single());
        // The count includes jobs left by earlier tests, so only its form is checked.
        Assert.Matches("^[0-9]+ trabajos en el servidor\\.$", window.Status);
    }

    [Fact]
    public async Task Download_SavesTheResultOfADoneJobOnly()
    {
        string folder = WindowDriver.NewFolder(), video = WindowDriver.NewVideo(folder, 5000), hls = WindowDriver.NewVideo(folder, 6000);
        string saved = Path.Combine(folder, "resultado.webm"), zip = Path.Combine(folder, "resultado.zip");
        using (var queue = new StudioQueue(WindowDriver.Url, WindowDriver.Key))
        {
            await queue.Upload(video, "webm", 1048576, percent => { });
            await queue.Upload(hls, "hls", 1048576, percent => { });

            window.Click("Actualizar cola");
            window.Wait();
            // The hls job has only just been uploaded, so Download from the window finds it not
            // yet done and refuses.
            window.On(() => window.Field<ListView>("jobs").Items.Cast<ListViewItem>().First(i => i.Text == Path.GetFileName(hls)).Selected = true);
            window.Call("Download");
            Assert.Equal("El resultado aún no está listo.", window.Status);

            // This prior content must be replaced by the download, not kept or appended to.
            File.WriteAllText(saved, "anterior");
            await queue.Download((string)(await WhenDone(queue, Path.GetFileName(video)))["id"], saved);
            await queue.Download((string)(await WhenDone(queue, Path.GetFileName(hls)))["id"], zip);
        }
        Assert.Equal(File.ReadAllBytes(video), File.ReadAllBytes(saved));
        using (var archive = ZipFile.OpenRead(zip))
        using (var content = new MemoryStream())
        {
            archive.Entries.Single().Open().CopyTo(content);
            Assert.Equal(File.ReadAllBytes(hls), content.ToArray());
        }
        // Two videos and two results: downloading leaves nothing else behind.
        Assert.Equal(4, Directory.GetFiles(folder).Length);
    }

    [Fact]
    public void WatchFolder_SendsSettledFilesAsHlsOnceUntilPaused()
    {
        string folder = WindowDriver.NewFolder(), file = WindowDriver.NewVideo(folder, 4000);
        // Three sync passes show the settling rule: nothing on the first, the file on the second,
        // no second job on the third.
        window.On(() => window.Field<Ralnono.Assistant.FolderInbox>("inbox").Reset(folder));
        for (int pass = 0; pass < 3; pass++)
        {
            window.Call("SyncFolder");
            window.Wait();
            Assert.Equal(pass == 0 ? 0 : 1, window.Rows(Path.GetFileName(file)).Length);
        }
        Assert.Equal("hls", window.Rows(Path.GetFileName(file)).Single()[1]);
        Assert.Equal("Vigilando para HLS · " + folder, window.Status);

        // Sets the watching state by hand so pausing has something to undo.
        window.On(() => { window.Field<TextBox>("address").ReadOnly = true; window.Field<System.Windows.Forms.Timer>("syncTimer").Start(); });
        window.Click("Pausar vigilancia");
        Assert.False(window.On(() => window.Field<System.Windows.Forms.Timer>("syncTimer").Enabled || window.Field<TextBox>("address").ReadOnly));
    }

    [Fact]
    public void Refusals_ShowTheProgramsMessageOrTheHttpStatus()
    {
        // A plain http address, a key that is not 64 characters, and a well-formed key the server
        // answers with 403.
        var cases = new Dictionary<string[], string>
        {
            { new[] { "http://localhost/", WindowDriver.Key }, "Introduce la dirección HTTPS del WordPress de RALNONO Studio." },
            { new[] { WindowDriver.Url, "clave" }, "Introduce la clave de 64 caracteres de la cola." },
            { new[] { WindowDriver.Url, new string('0', 64) }, "La cola devolvió HTTP 403." },
        };
        foreach (var refusal in cases)
        {
            window.Connect(refusal.Key[0], refusal.Key[1]);
            window.Click("Actualizar cola");
            window.Wait();
            Assert.Equal(refusal.Value, window.Status);
        }
    }

    [Fact]
    public async Task Upload_ChecksEachAcknowledgedSize()
    {
        string file = WindowDriver.NewVideo(WindowDriver.NewFolder(), 10);
        using (var queue = new StudioQueue(WindowDriver.Url, WindowDriver.Key))
        {
            // Swaps the private http field for a client over ShortAcknowledgement, so no request
            // reaches a server.
            typeof(StudioQueue).GetField("http", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(queue, new HttpClient(new ShortAcknowledgement()));
            // With 4-byte chunks the first chunk of the 10-byte file is acknowledged as 3 bytes,
            // which must stop the upload.
            var error = await Assert.ThrowsAsync<IOException>(() => queue.Upload(file, "mp3", 4, percent => { }));
            Assert.Equal("El servidor confirmó un tamaño distinto.", error.Message);
        }
    }

    /// <summary>A queue that acknowledges one byte less than each chunk holds.</summary>
    private sealed class ShortAcknowledgement : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            // Create is told apart by its query ending in op=create; every other request claims 3
            // bytes received.
            var data = request.RequestUri.Query.EndsWith("op=create") ? "{\"id\":\"1\",\"received\":0}" : "{\"received\":3}";
            await Task.Yield();
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("{\"success\":true,\"data\":" + data + "}", Encoding.UTF8) };
        }
    }

    [Fact]
    public async Task Upload_WithAnotherFingerprintEndsInError()
    {
        string name = Guid.NewGuid().ToString("N") + ".mp4";
        using (var queue = new StudioQueue(WindowDriver.Url, WindowDriver.Key))
        {
            // Calling the private Request directly lets the job be created with a made-up
            // fingerprint.
            var request = typeof(StudioQueue).GetMethod("Request", BindingFlags.NonPublic | BindingFlags.Instance);
            var fields = new Dictionary<string, string> { { "name", name }, { "format", "hls" }, { "bytes", "3" }, { "fingerprint", new string('a', 64) } };
            var created = (Dictionary<string, object>)await (Task<object>)request.Invoke(queue, new object[] { "create", new FormUrlEncodedContent(fields) });
            var body = new MultipartFormDataContent { { new StringContent(Convert.ToString(created["id"])), "id" }, { new StringContent("0"), "offset" }, { new ByteArrayContent(new byte[] { 1, 2, 3 }), "chunk", "fragmento.bin" } };
            // This one chunk completes the 3 declared bytes, so the server compares fingerprints
            // at once.
            await (Task<object>)request.Invoke(queue, new object[] { "chunk", body });

            Assert.Equal("error", (await Job(queue, name))["state"]);
        }
    }

    [Fact]
    public void FindServer_ListsTheMediaServerOnTheLan()
    {
        string server = Environment.GetEnvironmentVariable("STUDIO_LAN_DMS");
        // Discovery goes by broadcast, so outside the network that stubs/lan.sh sets up, where
        // STUDIO_LAN_DMS holds the responder's address, the test fails with this message.
        Assert.True(server != null, "Discover broadcasts: run it only on stubs/lan.sh's network.");
        var found = new List<string>();
        window.Click("Buscar servidor");
        window.Wait(dialog => found.AddRange(dialog.Controls.OfType<ListBox>().Single().Items.Cast<object>().Select(Convert.ToString)));

        // Exactly one server must answer, listed with the address and port from its url.
        Assert.Equal(new[] { "RALNONO DMS-1  ·  " + server + ":8090" }, found);
        Assert.Equal("Asistentes RALNONO encontrados en la LAN.", window.Status);
    }
}
