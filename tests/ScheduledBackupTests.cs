using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Office_Tools_Database_Backup;
using Xunit;

// These tests wait for the service's one-minute timer, against the SQL Server stand-in in
// stubs/SqlServer. They share the service's settings.xml and backupLog.xml, so they run in one collection.
[Collection("service files")]
public class ScheduledBackupTests : IDisposable
{
    class Service : otBackupService
    {
        public void Start() { OnStart(new string[0]); }
        public void Stop() { OnStop(); }
    }

    static readonly string serviceFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/Office Tools/Backup";
    readonly string work = Path.Combine(Path.GetTempPath(), "scheduled-" + Guid.NewGuid());
    readonly Process sqlServer;
    readonly string server;
    readonly DateTime started;
    readonly Service service = new Service();

    public ScheduledBackupTests()
    {
        Directory.CreateDirectory(Path.Combine(work, "data"));
        Random random = new Random();
        foreach (string database in new[] { "OfficeToolsPro", "Sample" })
        {
            byte[] bytes = new byte[5000];
            random.NextBytes(bytes);
            File.WriteAllBytes(Path.Combine(work, "data", database + ".mdf"), bytes);
        }
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        server = "127.0.0.1," + port;
        string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/SqlServer/bin/Debug/net48/SqlServer.exe"));
        ProcessStartInfo info = new ProcessStartInfo("mono", string.Format("\"{0}\" {1} \"{2}\" backup se~cret", exe, port, Path.Combine(work, "data")));
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        info.EnvironmentVariables["MONO_IOMAP"] = "all";
        sqlServer = Process.Start(info);
        if (sqlServer.StandardOutput.ReadLine() == null) throw new InvalidOperationException("The SQL Server stand-in did not start: " + exe);
        // The first tick comes 60 s after OnStart; keep it inside the next minute, and late enough
        // in it that a second tick just after the next minute starts is told apart.
        while (DateTime.Now.Second < 15 || DateTime.Now.Second >= 45) Thread.Sleep(1000);
        started = DateTime.Now;
    }

    public void Dispose()
    {
        service.Stop();
        sqlServer.Kill();
        Directory.Delete(work, true);
    }

    // Writes the service's settings.xml through BackupSettings.xSettings, listing the minute of the
    // given tick and enabling that tick's weekday or every other one.
    void WriteSettings(string backupPath, string credentials, int tick, bool tickDayEnabled)
    {
        // Tick n is the nth minute after started: with started at 10:14:20, tick 1 lists 10:15 and
        // tick 2 lists 10:16.
        DateTime at = started.AddMinutes(tick);
        XElement xml = new XElement("SettingsRoot",
            Setting("Server", server), Setting("BackupPath", backupPath), Setting("Credentials", credentials),
            Setting("RetainValue", "0"), Setting("IncludeSample", "true"), Setting("CompressBackup", "true"),
            new XElement("Setting", new XAttribute("Name", "BackupTimes"), new XElement("Time", at.ToString("HH:mm"))));
        foreach (DayOfWeek day in Enum.GetValues(typeof(DayOfWeek)))
            xml.Add(Setting(day.ToString(), ((day == at.DayOfWeek) == tickDayEnabled).ToString()));
        new BackupSettings.xSettings(xml).Save().Save(serviceFolder + "/settings.xml");
    }

    static XElement Setting(string name, string value)
    {
        return new XElement("Setting", new XAttribute("Name", name), value);
    }

    static bool WaitFor(Func<bool> done, int tick)
    {
        // The deadline is 30 s past tick n, counted from this call, so a tick that runs a little
        // late still counts.
        DateTime end = DateTime.Now.AddSeconds(60 * tick + 30);
        while (!done() && DateTime.Now < end) Thread.Sleep(500);
        return done();
    }

    static XElement[] LoggedErrors()
    {
        // A missing or unreadable log counts as having no entries, so the count a test takes
        // beforehand starts at zero.
        try { return XElement.Load(serviceFolder + "/backupLog.xml").Elements("Exception").ToArray(); }
        catch (Exception) { return new XElement[0]; }
    }

    [Fact]
    public void BacksUpAndCompressesBothDatabasesAtTheScheduledMinuteOnEnabledDaysOnly()
    {
        string skipped = Path.Combine(work, "skipped");
        string backups = Path.Combine(work, "backups");
        WriteSettings(skipped, "backup~se~cret", 1, false);
        service.Start();

        // At 70 s the first tick has passed; its minute was listed but its weekday disabled, so no
        // backup folder may appear.
        Thread.Sleep(started.AddSeconds(70) - DateTime.Now);
        Assert.False(Directory.Exists(skipped));

        // The service is expected to read the rewritten settings at the second tick, which lists
        // that tick's own minute on an enabled day.
        WriteSettings(backups, "backup~se~cret", 2, true);
        Assert.True(WaitFor(() => Directory.Exists(backups) && Directory.GetFiles(backups).Length == 2 &&
            Directory.GetFiles(backups).All(f => f.EndsWith(".bak.zip")), 2));
        foreach (string database in new[] { "OfficeToolsPro", "Sample" })
        {
            string zip = Directory.GetFiles(backups, database + "_FullBackup_*.bak.zip").Single();
            Assert.True(File.GetLastWriteTime(zip).Second < 10);
            using (ZipArchive archive = new ZipArchive(File.OpenRead(zip)))
            using (MemoryStream entry = new MemoryStream())
            {
                archive.Entries.Single().Open().CopyTo(entry);
                Assert.Equal(Path.GetFileNameWithoutExtension(zip), archive.Entries.Single().Name);
                Assert.Equal(File.ReadAllBytes(Path.Combine(work, "data", database + ".mdf")), entry.ToArray());
            }
        }
    }

    [Fact]
    public void RefusedLoginIsLoggedAndSkipsCleanup()
    {
        string backups = Path.Combine(work, "backups");
        Directory.CreateDirectory(backups);
        string old = Path.Combine(backups, "old.bak");
        File.WriteAllText(old, "old");
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-3));
        int logged = LoggedErrors().Length;
        WriteSettings(backups, "backup~wrong", 1, true);
        service.Start();

        Assert.True(WaitFor(() => LoggedErrors().Length >= logged + 2, 1));
        XElement[] errors = LoggedErrors().Skip(logged).ToArray();
        Assert.Equal("System.Data.SqlClient.SqlException", (string)errors[0].Element("Type"));
        Assert.Contains("Login failed for user 'backup'.", (string)errors[0].Element("Message"));
        Assert.Equal("Unable to backup database.", (string)errors[1].Element("Message"));
        // With RetainValue 0, this three-day-old file would be deleted if cleanup ran, so its
        // survival shows that a failed backup skips cleanup.
        Assert.True(File.Exists(old));
    }
}
