/*
 * A Windows Forms desktop client whose entry point opens the main window and whose queue class
 * talks to a remote HTTPS endpoint authenticated by a fixed 64-character key header. Every queue
 * call goes through one request helper that unwraps a JSON envelope holding a success flag and a
 * data value. Uploads call create, which reports how many bytes the server already has, then send
 * sequential chunks from that offset, each of which the server must confirm. Downloads stream into
 * a uniquely named part file that only replaces the destination once fully written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class Studio
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new StudioWindow());
    }
}

internal sealed class StudioQueue : IDisposable
{
    private readonly HttpClient http;
    private readonly Uri endpoint;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer();

    /// <summary>
    /// Sets the protocol for the whole process through ServicePointManager, once, before the first
    /// instance is built.
    /// </summary>
    static StudioQueue() { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }

    public StudioQueue(string address, string key)
    {
        Uri parsed;
        // The operation path and query are later joined by plain string concatenation, so an
        // address that carries credentials, a query or a fragment is refused rather than merged
        // into a malformed URL.
        if (!Uri.TryCreate(address, UriKind.Absolute, out parsed) || parsed.Scheme != "https" || parsed.UserInfo.Length != 0 || parsed.Query.Length != 0 || parsed.Fragment.Length != 0)
            throw new InvalidOperationException("Introduce la dirección HTTPS del WordPress de RALNONO Studio.");
        // \A and \z anchor the whole string, so uppercase hex or a trailing newline fails.
        if (!Regex.IsMatch(key, "\\A[0-9a-f]{64}\\z"))
            throw new InvalidOperationException("Introduce la clave de 64 caracteres de la cola.");
        endpoint = new Uri(parsed.AbsoluteUri.TrimEnd('/') + "/wp-admin/admin-post.php?action=ralnono_studio_desktop");
        // Redirects are not followed, so any 3xx reply counts as a non-success status in Request.
        http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        http.Timeout = TimeSpan.FromMinutes(5);
        http.DefaultRequestHeaders.Add("X-RALNONO-Studio-Key", key);
    }

    private Uri Operation(string operation)
    {
        // The operation text is appended unescaped; callers that pass extra parameters, as
        // Download does, must escape their own values.
        return new Uri(endpoint.AbsoluteUri + "&op=" + operation);
    }

    private async Task<object> Request(string operation, HttpContent body = null)
    {
        using (HttpResponseMessage response = body != null ? await http.PostAsync(Operation(operation), body)
            : await http.GetAsync(Operation(operation)))
        {
            if (!response.IsSuccessStatusCode) throw new IOException("La cola devolvió HTTP " + (int)response.StatusCode + ".");
            // A reply missing "success" or "data" throws rather than returning; on failure the
            // data text becomes the exception message.
            Dictionary<string, object> result = json.Deserialize<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
            if (!(bool)result["success"]) throw new IOException(Convert.ToString(result["data"]));
            return result["data"];
        }
    }

    public async Task<int> ChunkSize()
    {
        Dictionary<string, object> options = (Dictionary<string, object>)(await Request("config"));
        // Clamps the server value to 1..8388608, so 0 becomes 1 and 20000000 becomes 8388608.
        return Math.Max(1, Math.Min(8388608, Convert.ToInt32(options["chunk"])));
    }

    public async Task Upload(string file, string format, int chunk, Action<int> progress)
    {
        using (FileStream input = File.OpenRead(file))
        {
            if (input.Length < 1 || input.Length > 1073741824L) throw new IOException("El tamaño debe estar entre 1 byte y 1 GB.");
            // Hashing runs off the calling thread and leaves the stream at its end; the position
            // is reset from the server offset below.
            string fingerprint = await Task.Run(delegate { return Fingerprint(input); });

            Dictionary<string, string> fields = new Dictionary<string, string>();
            fields.Add("name", Path.GetFileName(file));
            fields.Add("format", format);
            fields.Add("bytes", input.Length.ToString());
            fields.Add("fingerprint", fingerprint);
            Dictionary<string, object> created;
            using (FormUrlEncodedContent content = new FormUrlEncodedContent(fields)) created = (Dictionary<string, object>)(await Request("create", content));

            byte[] buffer = new byte[chunk];
            // The server's received count lets an interrupted upload resume; a count equal to the
            // length skips the loop entirely.
            long offset = Convert.ToInt64(created["received"]);
            if (offset < 0 || offset > input.Length) throw new IOException("El servidor devolvió una posición de subida incorrecta.");
            input.Position = offset;
            // The product is computed as long before dividing: 262144 of 1048576 bytes gives 25.
            progress((int)(offset * 100L / input.Length));
            while (offset < input.Length)
            {
                int read = await input.ReadAsync(buffer, 0, buffer.Length);
                // Zero bytes before reaching the recorded length means the file shrank after
                // opening.
                if (read == 0) throw new IOException("El archivo cambió durante la carga.");
                using (MultipartFormDataContent body = new MultipartFormDataContent())
                {
                    body.Add(new StringContent(Convert.ToString(created["id"])), "id");
                    body.Add(new StringContent(offset.ToString()), "offset");
                    body.Add(new ByteArrayContent(buffer, 0, read), "chunk", "fragmento.bin");
                    Dictionary<string, object> received = (Dictionary<string, object>)(await Request("chunk", body));
                    // The server must report exactly offset plus the bytes just sent, otherwise
                    // the upload stops.
                    if (Convert.ToInt64(received["received"]) != offset + read) throw new IOException("El servidor confirmó un tamaño distinto.");
                }
                offset += read;
                progress((int)(offset * 100L / input.Length));
            }
        }
    }

    private static string Fingerprint(Stream stream)
    {
        using (SHA256 shared = SHA256.Create())
        using (MemoryStream hashes = new MemoryStream())
        {
            byte[] buffer = new byte[4 * 1024 * 1024];
            while (stream.Position < stream.Length)
            {
                int filled = 0, read;
                while (filled < buffer.Length && (read = stream.Read(buffer, filled, buffer.Length - filled)) != 0) filled += read;
                if (filled == 0) throw new IOException("El archivo cambió durante la lectura.");
                byte[] blockHash = shared.ComputeHash(buffer, 0, filled);
                hashes.Write(blockHash, 0, blockHash.Length);
            }
            // Hashes the concatenated block hashes: a 9 MiB file gives three 32-byte hashes, 96
            // bytes, hashed again into 64 lowercase hex characters.
            return BitConverter.ToString(shared.ComputeHash(hashes.ToArray())).Replace("-", "").ToLowerInvariant();
        }
    }

    public async Task<object[]> ListJobs()
    {
        return ((System.Collections.IEnumerable)await Request("list")).Cast<object>().ToArray();
    }

    public async Task Download(string id, string destination)
    {
        // ResponseHeadersRead streams the body to disk instead of buffering it; this path checks
        // only the HTTP status, not the JSON envelope.
        using (HttpResponseMessage response = await http.GetAsync(Operation("download&id=" + Uri.EscapeDataString(id)), HttpCompletionOption.ResponseHeadersRead))
        {
            response.EnsureSuccessStatusCode();
            // A fresh GUID per call, and CreateNew, keep concurrent downloads from sharing a part
            // file.
            string part = destination + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                using (FileStream output = new FileStream(part, FileMode.CreateNew, FileAccess.Write))
                    await response.Content.CopyToAsync(output);
                // File.Replace needs an existing target, so a new destination is moved into place
                // instead; the finally block removes the part if copying or swapping failed.
                if (File.Exists(destination)) File.Replace(part, destination, null); else File.Move(part, destination);
            }
            finally { if (File.Exists(part)) File.Delete(part); }
        }
    }

    public void Dispose() { http.Dispose(); }
}
