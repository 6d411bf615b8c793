// Stand-in for the video-conversion queue of the WordPress site (admin-post.php, action
// ralnono_studio_desktop) that StudioQueue in src/Studio.cs talks to; the site and its plugin
// can't be had here. It keeps jobs and their chunked uploads for real and checks each upload's
// fingerprint. The converter is not rebuilt: a queued job goes running, its conversion rises and
// it is done within a few seconds; its result is the uploaded file unchanged, for hls a zip
// holding it.
// Settings: Key (the X-RALNONO-Studio-Key value), Chunk (chunk size in bytes), Data (folder for
// uploads and results); address and port with --urls.
using System.IO.Compression;
using System.Security.Cryptography;

var app = WebApplication.Create(args);
int chunkSize = int.Parse(app.Configuration["Chunk"] ?? "1048576");
string key = app.Configuration["Key"] ?? throw new InvalidOperationException("Falta el ajuste Key.");
string folder = app.Configuration["Data"] ?? throw new InvalidOperationException("Falta el ajuste Data.");
var jobs = new List<Job>();

IResult Reply(object data) => Results.Json(new { success = true, data });
IResult Refuse(string message) => Results.Json(new { success = false, data = message });

app.Map("/wp-admin/admin-post.php", async (HttpContext context) =>
{
    var request = context.Request;
    if (request.Query["action"] != "ralnono_studio_desktop") return Results.NotFound();
    if (request.Headers["X-RALNONO-Studio-Key"] != key) return Results.StatusCode(403);
    var form = request.HasFormContentType ? await request.ReadFormAsync() : null;
    lock (jobs)
    {
        switch ((string)request.Query["op"])
        {
            case "config":
                return Reply(new { chunk = chunkSize });
            case "create":
            {
                if (form == null || !long.TryParse(form["bytes"], out long bytes) || bytes < 1 || string.IsNullOrEmpty(form["name"]))
                    return Refuse("Datos del trabajo incorrectos.");
                // A job still uploading the same file is taken up again where it stopped.
                var job = jobs.FirstOrDefault(j => j.State == "uploading" && j.Name == form["name"] && j.Format == form["format"] && j.Bytes == bytes && j.Fingerprint == form["fingerprint"]);
                if (job == null)
                {
                    job = new Job { Id = (jobs.Count + 1).ToString(), Name = form["name"], Format = form["format"], Bytes = bytes, Fingerprint = form["fingerprint"], State = "uploading" };
                    File.WriteAllBytes(Path.Combine(folder, job.Id), []);
                    jobs.Add(job);
                }
                return Reply(new { id = job.Id, received = job.Received });
            }
            case "chunk":
            {
                var job = form == null ? null : jobs.FirstOrDefault(j => j.Id == form["id"]);
                var chunk = form?.Files["chunk"];
                if (job == null || chunk == null || job.State != "uploading") return Refuse("El trabajo no admite más datos.");
                if (!long.TryParse(form["offset"], out long offset) || offset != job.Received) return Refuse("Posición de subida incorrecta.");
                if (job.Received + chunk.Length > job.Bytes) return Refuse("El fragmento supera el tamaño del archivo.");
                string upload = Path.Combine(folder, job.Id);
                using (var output = new FileStream(upload, FileMode.Append)) chunk.CopyTo(output);
                job.Received += chunk.Length;
                if (job.Received == job.Bytes)
                {
                    job.State = Fingerprint(upload) == job.Fingerprint ? "queued" : "error";
                    if (job.State == "queued") _ = RunConversion(job, upload);
                }
                return Reply(new { received = job.Received });
            }
            case "list":
                return Reply(jobs.Select(j => new { id = j.Id, name = j.Name, format = j.Format, state = j.State, bytes = j.Bytes, received = j.Received, conversion = j.Conversion }).ToArray());
            case "download":
            {
                var job = jobs.FirstOrDefault(j => j.Id == request.Query["id"]);
                if (job == null || job.State != "done") return Results.NotFound();
                return Results.File(job.Result, "application/octet-stream", Path.GetFileName(job.Result));
            }
            default:
                return Refuse("Operación desconocida.");
        }
    }
});

// The plain stand-in for the converter: the conversion only rises in steps.
async Task RunConversion(Job job, string upload)
{
    await Task.Delay(1000);
    for (int percent = 0; percent < 100; percent += 25)
    {
        lock (jobs) { job.State = "running"; job.Conversion = percent; }
        await Task.Delay(500);
    }
    string result = upload;
    if (job.Format == "hls")
    {
        result = upload + ".zip";
        using (var zip = ZipFile.Open(result, ZipArchiveMode.Create)) zip.CreateEntryFromFile(upload, job.Name);
    }
    lock (jobs) { job.Result = result; job.Conversion = 100; job.State = "done"; }
}

// SHA-256 over the SHA-256 of each 4 MB block, the scheme that StudioQueue.Fingerprint documents.
static string Fingerprint(string path)
{
    using var input = File.OpenRead(path);
    using var hashes = new MemoryStream();
    var block = new byte[4 * 1024 * 1024];
    int filled;
    while ((filled = input.ReadAtLeast(block, block.Length, false)) > 0) hashes.Write(SHA256.HashData(block.AsSpan(0, filled)));
    return Convert.ToHexStringLower(SHA256.HashData(hashes.ToArray()));
}

app.Run();

class Job
{
    public string Id, Name, Format, Fingerprint, State, Result;
    public long Bytes, Received;
    public int Conversion;
}
