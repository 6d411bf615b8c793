using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Runs one StudioWindow on its own UI thread, as Studio.Main does, and lets a test reach its
/// controls and handlers on that thread. The queue stand-in's address and key come from the
/// environment that stubs/queue.sh sets.
/// </summary>
internal sealed class WindowDriver
{
    public static readonly string Url = Environment.GetEnvironmentVariable("STUDIO_QUEUE_URL");
    public static readonly string Key = Environment.GetEnvironmentVariable("STUDIO_QUEUE_KEY");
    private static readonly Lazy<WindowDriver> shared = new Lazy<WindowDriver>(() => new WindowDriver());
    public static WindowDriver Shared { get { return shared.Value; } }
    private StudioWindow window;

    private WindowDriver()
    {
        var shown = new ManualResetEventSlim();
        var thread = new Thread(() => { window = new StudioWindow(); window.Shown += (s, e) => shown.Set(); Application.Run(window); });
        thread.SetApartmentState(ApartmentState.STA);
        thread.IsBackground = true;
        thread.Start();
        shown.Wait();
    }

    public T On<T>(Func<T> action) { return (T)window.Invoke(action); }
    public void On(Action action) { window.Invoke(action); }
    public T Field<T>(string name) { return (T)typeof(StudioWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window); }
    public void Call(string name, params object[] args) { On(() => typeof(StudioWindow).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(window, args)); }
    public string Status { get { return On(() => Field<Label>("status").Text); } }

    public void Connect(string url, string key) { On(() => { Field<TextBox>("address").Text = url; Field<TextBox>("key").Text = key; }); }

    public void Click(string text)
    {
        On(() => Field<List<Button>>("buttons").First(b => b.Text == text).PerformClick());
    }

    /// <summary>Waits until the running operation ends; a dialog that it opens is handed to the caller and closed.</summary>
    public void Wait(Action<Form> dialog = null)
    {
        for (var limit = DateTime.UtcNow.AddSeconds(60); On(() => Field<bool>("busy")); Thread.Sleep(100))
        {
            if (DateTime.UtcNow > limit) throw new TimeoutException(Status);
            On(() => { foreach (var form in Application.OpenForms.Cast<Form>().Where(f => f != window && f.Modal).ToArray()) { if (dialog != null) dialog(form); form.Close(); } });
        }
    }

    /// <summary>The rows that the job list shows for the given file name.</summary>
    public string[][] Rows(string name)
    {
        return On(() => Field<ListView>("jobs").Items.Cast<ListViewItem>().Where(i => i.Text == name)
            .Select(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text).ToArray()).ToArray());
    }

    public static string NewFolder()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "studio-" + Guid.NewGuid().ToString("N"))).FullName;
    }

    public static string NewVideo(string folder, int bytes)
    {
        var data = new byte[bytes];
        new Random().NextBytes(data);
        var file = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".mp4");
        File.WriteAllBytes(file, data);
        return file;
    }
}
