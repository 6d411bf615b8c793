/*
 * Checks FolderInbox's settling rule: a file is reported only once two scans see it unchanged, an
 * empty file is never reported, and a confirmed file stays quiet until it is rewritten or goes
 * away and comes back.
 */
using System;
using System.IO;
using System.Linq;
using Ralnono.Assistant;
using Xunit;

public class FolderInboxTests
{
    private readonly string folder = WindowDriver.NewFolder();
    private readonly FolderInbox inbox = new FolderInbox();

    private string[] Ready()
    {
        // Each entry Scan reports ready has the file's path as Key; only the names are kept.
        return inbox.Scan(Directory.GetFiles(folder)).Select(f => Path.GetFileName(f.Key)).ToArray();
    }

    [Fact]
    public void Scan_ReportsAFileOnceItHoldsStillAcrossTwoPasses()
    {
        File.WriteAllBytes(Path.Combine(folder, "vacío.mp4"), new byte[0]);
        File.WriteAllText(Path.Combine(folder, "a.mp4"), "a");
        Assert.Empty(Ready());
        File.AppendAllText(Path.Combine(folder, "a.mp4"), "más");
        Assert.Empty(Ready());
        // Third pass: a.mp4 has not changed since the second, while the empty file stays out.
        Assert.Equal(new[] { "a.mp4" }, Ready());
    }

    [Fact]
    public void Confirm_HoldsUntilTheFileIsRewrittenOrComesBack()
    {
        string file = Path.Combine(folder, "a.mp4");
        File.WriteAllText(file, "a");
        Ready();
        inbox.Confirm(inbox.Scan(new[] { file }).Single());
        Assert.Empty(Ready());

        File.WriteAllText(file, "otro");
        Ready();
        inbox.Confirm(inbox.Scan(new[] { file }).Single());

        File.Move(file, file + ".fuera");
        Assert.Empty(Ready());
        File.Move(file + ".fuera", file);
        Assert.Empty(Ready());
        Assert.Equal(new[] { "a.mp4" }, Ready());
    }
}
