/*
 * A Windows Forms window that uploads MP4 videos to a queue server, lists the server's jobs, saves
 * finished results, watches a folder for HLS uploads and finds servers on the local network by UDP
 * broadcast. Every server operation goes through Run, which builds a StudioQueue from the address
 * and key boxes, disables all action buttons and sets the shared busy flag, so only one operation
 * runs at a time. FindServer keeps the same flag and button locking on its own. Files are gathered
 * by Collect and uploaded one after another, with progress written to the status label. The folder
 * watch is a five-second timer whose ticks call SyncFolder.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Ralnono.Assistant;

internal sealed class StudioWindow : Form {
	private readonly TextBox address;
	private readonly TextBox key;
	private readonly ComboBox format;
	private readonly ListView jobs;
	private readonly Label status;
	private readonly List<Button> buttons = new List<Button>();
	/// <summary>
	/// This is the Windows Forms timer, so Tick runs on the UI thread and SyncFolder can touch
	/// controls directly.
	/// </summary>
	private readonly Timer syncTimer = new Timer { Interval = 5000 };
	private readonly FolderInbox inbox = new FolderInbox();
	/// <summary>
	/// Maps server state codes to Spanish labels; RefreshJobs shows any code missing here
	/// unchanged.
	/// </summary>
	private readonly Dictionary<string, string> states = new Dictionary<string, string> {
		{ "uploading", "Subida pendiente" }, { "queued", "Subido · En cola" },
		{ "running", "Convirtiendo" }, { "done", "Listo" }, { "error", "Error" }
	};
	/// <summary>
	/// Set by Run and FindServer while they work; drag-enter, SyncFolder and Run check it so
	/// operations never overlap.
	/// </summary>
	private bool busy;
	/// <summary>
	/// Starts at DateTime.MinValue, so the first watch tick always refreshes the job list.
	/// </summary>
	private DateTime nextSyncRefresh;

	public StudioWindow() {
		Text = "RALNONO Assistant · Servidores y cola de vídeo";
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new Size(850, 470);
		MinimumSize = new Size(780, 350);
		Font = new Font("Segoe UI", 10F);
		BackColor = Color.FromArgb(246, 242, 255);

		var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(16) };
		root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
		root.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
		root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
		root.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
		Controls.Add(root);

		var first = new FlowLayoutPanel { Dock = DockStyle.Fill };
		address = new TextBox { Width = 320 }; key = new TextBox { Width = 255, UseSystemPasswordChar = true };
		first.Controls.AddRange(new Control[] { Caption("Servidor HTTPS"), address, Caption("Clave de cola"), key });
		root.Controls.Add(first, 0, 0);

		var second = new FlowLayoutPanel { Dock = DockStyle.Fill };
		format = new ComboBox { Width = 85, DropDownStyle = ComboBoxStyle.DropDownList };
		format.Items.AddRange(new object[] { "HLS", "WebM", "MKV", "MOV", "MP3" }); format.SelectedIndex = 0;
		second.Controls.AddRange(new Control[] { Caption("Salida"), format });
		AddAction(second, "Enviar archivos", PickFiles);
		AddAction(second, "Enviar carpeta", PickFolder);
		// Only this action is wrapped here; the other handlers call Run themselves or need no
		// server.
		AddAction(second, "Actualizar cola", () => Run(RefreshJobs));
		AddAction(second, "Guardar resultado", Download);
		AddAction(second, "Buscar servidor", FindServer);
		AddAction(second, "Vigilar carpeta para HLS", StartSync);
		AddAction(second, "Pausar vigilancia", PauseSync);
		syncTimer.Tick += (sender, args) => SyncFolder();
		// Disposing the timer on close stops further ticks from reaching a closed form.
		FormClosed += (sender, args) => syncTimer.Dispose();
		root.Controls.Add(second, 0, 1);

		jobs = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, Dock = DockStyle.Fill, AllowDrop = true };
		jobs.Columns.Add("Archivo", 335); jobs.Columns.Add("Formato", 70); jobs.Columns.Add("Estado", 140);
		jobs.Columns.Add("Subida", 90); jobs.Columns.Add("Conversión", 100);
		// A drop is offered only while idle and only when the data carries file paths.
		jobs.DragEnter += (sender, e) => e.Effect = !busy && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
		jobs.DragDrop += (sender, e) => Send((string[])e.Data.GetData(DataFormats.FileDrop));
		root.Controls.Add(jobs, 0, 2);

		status = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Text = "Arrastra archivos MP4 o carpetas para enviarlos a la cola." };
		root.Controls.Add(status, 0, 3);
	}

	private static Label Caption(string text) { return new Label { Text = text, AutoSize = true, Margin = new Padding(3, 6, 3, 0) }; }
	private void AddAction(FlowLayoutPanel container, string text, Action action) {
		var button = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(104, 72, 171), ForeColor = Color.White };
		button.Click += (sender, args) => action();
		container.Controls.Add(button); buttons.Add(button);
	}

	private void PickFiles() {
		using (var dialog = new OpenFileDialog { Filter = "Vídeos MP4 (*.mp4)|*.mp4", Multiselect = true })
			if (dialog.ShowDialog(this) == DialogResult.OK) Send(dialog.FileNames);
	}

	private async void FindServer() {
		if (busy) return;
		busy = true; status.Text = "Buscando equipos RALNONO en la red local…";
		foreach (var btn in buttons) btn.Enabled = false;
		try {
			var links = NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.OperationalStatus == OperationalStatus.Up)
				.SelectMany(n => n.GetIPProperties().UnicastAddresses)
				.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address) && a.IPv4Mask != null);
			// Probes every usable IPv4 address in parallel; each probe listens for about 1.2
			// seconds, so the search takes roughly that long overall.
			var result = await Task.WhenAll(links.Select(Discover));
			// A server that answers on several interfaces is listed once, keeping the first reply
			// for each URL.
			var servers = result.SelectMany(r => r).GroupBy(server => server.Address).Select(g => g.First()).ToArray();
			status.Text = servers.Length == 0 ? "No se encontró un asistente RALNONO en la LAN." : "Asistentes RALNONO encontrados en la LAN.";
			if (servers.Length > 0) ShowServers(servers);
		} catch (Exception ex) { status.Text = ex.GetBaseException().Message; }
		finally { busy = false; foreach (var btn in buttons) btn.Enabled = true; }
	}

	private void ShowServers(DiscoveredServer[] servers) {
		using (var dialog = new Form { Text = "Servidores RALNONO en la red", StartPosition = FormStartPosition.CenterParent, Size = new Size(620, 260), MinimizeBox = false, MaximizeBox = false })
		using (var list = new ListBox { Dock = DockStyle.Fill })
		using (var open = new Button { Text = "Abrir instalación en el navegador", Dock = DockStyle.Bottom, Height = 40 }) {
			list.Items.AddRange(servers); list.SelectedIndex = 0;
			open.Click += (sender, args) => { var server = (DiscoveredServer)list.SelectedItem; System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(server.Address.AbsoluteUri) { UseShellExecute = true }); dialog.Close(); };
			dialog.Controls.Add(list); dialog.Controls.Add(open); dialog.AcceptButton = open; dialog.ShowDialog(this);
		}
	}

	private static Task<List<DiscoveredServer>> Discover(UnicastIPAddressInformation link) {
		return Task.Run(() => {
			var result = new List<DiscoveredServer>();
			var local = link.Address.GetAddressBytes(); var mask = link.IPv4Mask.GetAddressBytes();
			var broadcast = new IPAddress(local.Zip(mask, (ip, subnet) => (byte)(ip | ~subnet)).ToArray());
			// With a /32 mask the broadcast equals the own address, so there is nowhere to probe
			// and the list stays empty.
			if (broadcast.Equals(link.Address)) return result;
			try {
				using (var udp = new UdpClient(new IPEndPoint(link.Address, 0))) {
					// When Receive times out it throws SocketException, which the outer catch
					// turns into returning what was gathered so far.
					udp.EnableBroadcast = true; udp.Client.ReceiveTimeout = 1200;
					var probe = Encoding.ASCII.GetBytes("RALNONO-DMS-DISCOVER/1");
					udp.Send(probe, probe.Length, new IPEndPoint(broadcast, 37783));
					// The deadline also ends the loop when replies keep arriving faster than the
					// receive timeout.
					var limit = DateTime.UtcNow.AddMilliseconds(1200); var json = new JavaScriptSerializer();
					while (DateTime.UtcNow < limit) {
						IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
						byte[] packet = udp.Receive(ref from);
						if (packet.Length > 512) continue;
						var remote = from.Address.GetAddressBytes();
						bool sameSubnet = Enumerable.Range(0, 4).All(i => (local[i] & mask[i]) == (remote[i] & mask[i]));
						if (!sameSubnet) continue;
						try {
							var data = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(packet));
							if (data != null && data.ContainsKey("producto") && Equals(data["producto"], "RALNONO DMS") && data.ContainsKey("url") && Uri.TryCreate(data["url"] as string, UriKind.Absolute, out var url) && url.Scheme == "http" && url.Host == from.Address.ToString() && url.Port == 8090 && url.PathAndQuery == "/" && url.Fragment == "" && url.UserInfo == "") {
								data.TryGetValue("fabricante", out var manufacturer); data.TryGetValue("modelo", out var model);
								result.Add(new DiscoveredServer(url, manufacturer as string, model as string));
							}
						} catch (ArgumentException) { } catch (InvalidOperationException) { }
					}
				}
			} catch (SocketException) { }
			return result;
		});
	}

	private sealed class DiscoveredServer {
		public readonly Uri Address; private readonly string label;
		/// <summary>
		/// Trim keeps a missing manufacturer or model from leaving stray spaces; an empty label
		/// falls back to the product name in ToString.
		/// </summary>
		public DiscoveredServer(Uri address, string manufacturer, string model) { Address = address; label = (manufacturer + " " + model).Trim(); }
		/// <summary>
		/// The ListBox in ShowServers displays items through this text.
		/// </summary>
		public override string ToString() { return (label.Length == 0 ? "RALNONO DMS" : label) + "  ·  " + Address.Authority; }
	}

	private void PickFolder() {
		using (var dialog = new FolderBrowserDialog { Description = "Carpeta con vídeos MP4", ShowNewFolderButton = false })
			if (dialog.ShowDialog(this) == DialogResult.OK) Send(new[] { dialog.SelectedPath });
	}

	private void StartSync() {
		using (var dialog = new FolderBrowserDialog { Description = "Los MP4 existentes y nuevos de esta carpeta se enviarán a RALNONO para convertirlos a HLS.", ShowNewFolderButton = true }) {
			if (dialog.ShowDialog(this) != DialogResult.OK) return;
			// The inbox gets the chosen folder before the first tick can scan it.
			inbox.Reset(dialog.SelectedPath);
			// Address and key are locked because every tick builds a new StudioQueue from them;
			// PauseSync unlocks them again.
			address.ReadOnly = key.ReadOnly = true; status.Text = "Vigilando para HLS · " + inbox.Path; syncTimer.Start();
		}
	}
	private void PauseSync() { syncTimer.Stop(); address.ReadOnly = key.ReadOnly = false; status.Text = "Vigilancia de carpeta pausada."; }

	private void SyncFolder() { if (busy) return; Run(async queue => {
		// Scanning runs on a worker thread; Scan receives every MP4 path found under the watched
		// folder.
		var found = await Task.Run(() => inbox.Scan(Collect(new[] { inbox.Path })));
		var failed = new List<string>();
		if (found.Count > 0) {
			// The chunk size is asked once per tick, and only when there is something to upload.
			int chunk = await queue.ChunkSize();
			foreach (var item in found) {
				// Confirm is called only after a successful upload, so a failed file is not
				// confirmed and the status reports that it will be retried.
				try { await queue.Upload(item.Key, "hls", chunk, percent => status.Text = "Enviando a HLS · " + Path.GetFileName(item.Key) + " · " + percent + "%"); inbox.Confirm(item); }
				catch (Exception ex) { failed.Add(Path.GetFileName(item.Key) + " · " + ex.GetBaseException().Message); }
			}
		}
		// The job list is refreshed after any upload, otherwise at most once every ten seconds.
		if (found.Count > 0 || DateTime.UtcNow >= nextSyncRefresh) { nextSyncRefresh = DateTime.UtcNow.AddSeconds(10); await RefreshJobs(queue); }
		status.Text = failed.Count == 0 ? "Vigilando para HLS · " + inbox.Path : "Se reintentará la subida · " + failed[0];
	}); }

	/// <summary>
	/// Lazily walks files and folders, yielding only .mp4 files in any letter case. Reparse points
	/// are skipped, so linked folders cannot cause loops. A missing path makes GetAttributes throw,
	/// and Run shows that message.
	/// </summary>
	private static IEnumerable<string> Collect(IEnumerable<string> paths) {
		foreach (var path in paths) {
			var attributes = File.GetAttributes(path);
			if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
			if ((attributes & FileAttributes.Directory) != 0) foreach (var child in Collect(Directory.EnumerateFileSystemEntries(path))) yield return child;
			else if (string.Equals(Path.GetExtension(path), ".mp4", StringComparison.OrdinalIgnoreCase)) yield return path;
		}
	}

	private void Send(IEnumerable<string> paths) { Run(async queue => {
		// Read on the UI thread before any await, lowercased, e.g. "HLS" becomes "hls".
		var format = this.format.Text.ToLowerInvariant();
		// Case-insensitive Distinct means a file picked twice, once directly and once through its
		// folder, is uploaded once.
		var files = await Task.Run(() => Collect(paths).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
		if (files.Length == 0) throw new IOException("La selección no contiene archivos MP4.");
		int chunk = await queue.ChunkSize();
		int sent = 0; var failed = new List<string>();
		// A failed file is recorded and the loop goes on with the rest.
		foreach (var file in files) {
			try { var name = Path.GetFileName(file); await queue.Upload(file, format, chunk, percent => status.Text = "Enviando " + name + " · " + percent + "%"); sent++; }
			catch (Exception ex) { failed.Add(Path.GetFileName(file) + " · " + ex.Message); }
		}
		// Gives a summary such as "3 en cola · 1 con incidencias", and lists the failures in a
		// message box.
		await RefreshJobs(queue); status.Text = sent + " en cola · " + failed.Count + " con incidencias";
		if (failed.Count > 0) MessageBox.Show(this, string.Join(Environment.NewLine, failed), "Archivos con incidencias");
	}); }

	private async Task RefreshJobs(StudioQueue queue) {
		var items = await queue.ListJobs();
		jobs.BeginUpdate();
		try {
			jobs.Items.Clear();
			foreach (Dictionary<string, object> job in items) {
				var state = Convert.ToString(job["state"]);
				string stateText = states.ContainsKey(state) ? states[state] : state;
				// Upload percent is received over total bytes, e.g. 50 of 200 gives 25 %; zero
				// total bytes shows 0 and avoids dividing by zero.
				long bytes = Convert.ToInt64(job["bytes"]); long progress = bytes > 0 ? 100 * Convert.ToInt64(job["received"]) / bytes : 0;
				var row = new ListViewItem(new[] { Convert.ToString(job["name"]), Convert.ToString(job["format"]), stateText, progress + " %", Convert.ToString(job["conversion"]) + " %" });
				// The job dictionary is kept on the row so Download can read its id, state, format
				// and name.
				row.Tag = job; jobs.Items.Add(row);
			}
		} finally { jobs.EndUpdate(); }
		status.Text = items.Length + " trabajos en el servidor.";
	}

	private void Download() {
		if (jobs.SelectedItems.Count == 0) return;
		var job = (Dictionary<string, object>)jobs.SelectedItems[0].Tag;
		// Only finished jobs can be saved.
		if (Convert.ToString(job["state"]) != "done") { status.Text = "El resultado aún no está listo."; return; }
		// HLS results are saved as a zip, e.g. "clip.mp4" in hls becomes "clip.zip"; other formats
		// keep their own name as extension.
		var extension = Convert.ToString(job["format"]); if (extension == "hls") extension = "zip";
		using (var dialog = new SaveFileDialog { FileName = Path.GetFileNameWithoutExtension(Convert.ToString(job["name"])) + "." + extension })
			if (dialog.ShowDialog(this) == DialogResult.OK) { var destination = dialog.FileName; Run(async queue => { status.Text = "Descargando el resultado…"; await queue.Download(Convert.ToString(job["id"]), destination); status.Text = "Resultado guardado en " + destination; }); }
	}

	/// <summary>
	/// Returns silently when busy, so a click or drop during another operation is ignored. The
	/// queue is created fresh and disposed for each operation, and any exception ends up as the
	/// status text.
	/// </summary>
	private async void Run(Func<StudioQueue, Task> operation) {
		if (busy) return; busy = true; foreach (var button in buttons) button.Enabled = false;
		try { using (var queue = new StudioQueue(address.Text.Trim(), key.Text.Trim())) await operation(queue); }
		catch (Exception ex) { status.Text = ex.GetBaseException().Message; }
		finally { busy = false; foreach (var button in buttons) button.Enabled = true; }
	}
}
