/*
 * Checks otBackupService.CleanupFiles through a subclass that exposes it: backups older than the
 * retain value in days are deleted, files that are not .bak or .bak.zip stay, and -1 keeps
 * everything.
 */
using System;
using System.IO;
using Office_Tools_Database_Backup;
using Xunit;

public class CleanupTests
{
    class Service : otBackupService
    {
        public void Cleanup(string path, int retainValue) { CleanupFiles(path, retainValue); }
    }

    static string MakeFile(string folder, string name, int daysOld)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, name);
        // A file's age comes from its last write time: five days back for the old files and one
        // day for the new ones.
        File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
        return path;
    }

    [Fact]
    public void DeletesBackupsOlderThanRetainValueDaysAndKeepsAllAtMinusOne()
    {
        string folder = Path.Combine(Path.GetTempPath(), "cleanup-" + Guid.NewGuid());
        Directory.CreateDirectory(folder);
        string oldBak = MakeFile(folder, "old.bak", 5);
        string oldZip = MakeFile(folder, "old.bak.zip", 5);
        string otherZip = MakeFile(folder, "other.zip", 5);
        string newBak = MakeFile(folder, "new.bak", 1);
        string newZip = MakeFile(folder, "new.bak.zip", 1);
        Service service = new Service();

        service.Cleanup(folder, -1);
        Assert.True(File.Exists(oldBak) && File.Exists(oldZip));

        // With 2 days, the 5-day-old .bak and .bak.zip are deleted, while the 1-day-old ones and
        // other.zip stay.
        service.Cleanup(folder, 2);
        Assert.False(File.Exists(oldBak));
        Assert.False(File.Exists(oldZip));
        Assert.True(File.Exists(otherZip));
        Assert.True(File.Exists(newBak));
        Assert.True(File.Exists(newZip));
        Directory.Delete(folder, true);
    }
}
