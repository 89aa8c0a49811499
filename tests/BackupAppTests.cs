/*
 * Runs BackupApp.exe as a child process inside a Harness working folder and checks the Backup tree
 * it leaves behind. Each test builds a fake solution under Builds, runs the program on a bin
 * folder, then opens the resulting zip or checks which folders exist. The cases covered are a
 * Release build backed up by version, a Debug build left out, naming by product name with an
 * optional second argument, and an ini that lacks the backup path.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Security.Tests
{
    public class BackupAppTests
    {
        [Fact]
        public void Backup_ZipsReleaseExeWithPdbAndSourcePath_AndLeavesOutOtherFolders()
        {
            // Harness copies the program folder named by the BackupAppDir metadata key into app/
            // and deletes the whole working folder on Dispose.
            using (Harness h = new Harness("BackupAppDir"))
            {
                string strRelease = h.MakeBuild("App");
                // Tool.exe is a byte copy of App.exe, so this run differs from the Release run
                // only in its folder; no Backup/Tool folder afterwards shows that Debug builds are
                // not backed up.
                string strDebug = Directory.CreateDirectory(h.In("Builds", "Sol", "App", "bin", "Debug")).FullName;
                File.Copy(Path.Combine(strRelease, "App.exe"), Path.Combine(strDebug, "Tool.exe"));

                h.Run("BackupApp.exe", strRelease);
                h.Run("BackupApp.exe", strDebug);

                // The zip is named after the exe's ProductVersion, which equals Harness.Version
                // because MakeBuild copies the test assembly as App.exe.
                string strZip = h.In("Backup", "App", Harness.Version + ".zip");
                using (ZipArchive zip = ZipFile.OpenRead(strZip))
                {
                    // Every entry sits under a top-level version folder, for example
                    // "2.1.0.1234/App.exe", and the expected list is already in sorted order.
                    Assert.Equal(new[] { "App.exe", "App.pdb", "Source Path.txt" }.Select(f => Harness.Version + "/" + f),
                        zip.Entries.Select(e => e.FullName).OrderBy(f => f));
                    using (StreamReader sr = new StreamReader(zip.GetEntry(Harness.Version + "/Source Path.txt").Open()))
                        Assert.Equal(h.In("Builds", "Sol"), sr.ReadToEnd());
                }
                // After zipping, the version folder must be gone, so only the .zip remains.
                Assert.False(Directory.Exists(h.In("Backup", "App", Harness.Version)));
                Assert.False(Directory.Exists(h.In("Backup", "Tool")));
            }
        }

        [Fact]
        public void Backup_ByProductName_SkipsNameAlreadyBackedUp_RedoesOneAFailedRunLeft()
        {
            using (Harness h = new Harness("BackupAppDir"))
            {
                string strApp = h.MakeBuild("App");
                string strClient = h.MakeBuild("Client");
                Directory.CreateDirectory(h.In("Backup", "Client"));
                // The empty zip marks a backup already made, and it must still be empty after the
                // run.
                File.WriteAllText(h.In("Backup", "Client", Harness.ProductName + ".zip"), "");
                // A folder holding a truncated App.exe mimics an interrupted earlier run that left
                // no zip.
                Directory.CreateDirectory(h.In("Backup", "App", Harness.ProductName));
                File.WriteAllText(h.In("Backup", "App", Harness.ProductName, "App.exe"), "partial");

                // The extra argument "1" switches the name from the version to ProductName.
                h.Run("BackupApp.exe", strApp + " 1");
                h.Run("BackupApp.exe", strClient + " 1");

                using (ZipArchive zip = ZipFile.OpenRead(h.In("Backup", "App", Harness.ProductName + ".zip")))
                    Assert.Equal(new FileInfo(Path.Combine(strApp, "App.exe")).Length, zip.GetEntry(Harness.ProductName + "/App.exe").Length);
                Assert.False(Directory.Exists(h.In("Backup", "App", Harness.ProductName)));
                Assert.Equal("", File.ReadAllText(h.In("Backup", "Client", Harness.ProductName + ".zip")));
            }
        }

        [Fact]
        public void Backup_WithoutBackupPath_SaysSoAndWritesNothing()
        {
            using (Harness h = new Harness("BackupAppDir"))
            {
                string strRelease = h.MakeBuild("App");
                // The ini has a section but no backup path key, so the program only prints a
                // message.
                File.WriteAllText(Path.Combine(h.AppDir, "BackupApp.ini"), "[BOOT]\nOther=1\n");

                Assert.Contains("No Backup Path!", h.Run("BackupApp.exe", strRelease));
                Assert.False(Directory.Exists(h.In("Backup")));
            }
        }
    }
}
