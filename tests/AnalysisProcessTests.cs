/*
 * Runs whole analysis rounds in a fresh Harness environment and checks the outcome on disk and in
 * the crash database. Each test places archives in today's KR input folder with MakeArchive, and
 * sometimes adds backups, builds or existing CrashLog rows. It then calls RunRound once and
 * asserts on CrashLog, CrashInfo and CrashVersion rows, on files under Crash/KR/__Results, and on
 * what is left or renamed in the input folder. The constants hold the frame text fed to archives
 * and the names and results expected back.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Security.Tests
{
    public class AnalysisProcessTests
    {
        /// <summary>
        /// Only the first of the three frames carries a [file @ line] part, which is why the
        /// expected FuncLine sections below hold a single entry.
        /// </summary>
        const string KeyFrames = "GameServer!CWorld::Tick+0x1b [c:\\src\\world.cpp @ 42]\nGameServer!main+0x10\nkernel32!BaseThreadInitThunk+0x24\n";
        /// <summary>
        /// These are the same call sites with the source parts dropped, joined by
        /// Environment.NewLine, which is how the stored StackTrace and the result file are
        /// compared.
        /// </summary>
        static readonly string Stack = string.Join(Environment.NewLine, "GameServer!CWorld::Tick+0x1b", "GameServer!main+0x10", "kernel32!BaseThreadInitThunk+0x24");
        const string IgnoredFrames = "kernel32!BaseThreadInitThunk+0x24\nntdll!RtlUserThreadStart+0x21\n";
        /// <summary>
        /// Its third underscore-separated part is the product name, which the Binaries test expects
        /// in the ProductName column.
        /// </summary>
        const string ClientArchive = "ra_2101234_" + Harness.ProductName + "_00AABBCCDDEE_261213093001.zip";
        /// <summary>
        /// This is the folder name under __Results, version and build name joined by an underscore.
        /// </summary>
        static readonly string ResultName = Harness.Version + "_ServerBuild01";

        /// <summary>
        /// Builds a five-part name; i fills the last two digits of the final twelve-digit part, so
        /// ServerArchive(3) ends in 261213093003.zip.
        /// </summary>
        static string ServerArchive(int i, string strVersion = Harness.Version, string strName = "ServerBuild01")
        {
            return string.Format("GameServer_{0}_{1}_00AABBCCDDEE_2612130930{2:00}.zip", strVersion, strName, i);
        }

        [Fact]
        public void AnalysedArchive_IsFiledWithItsRows_AndTheSameCrashAddsACrashLogRowOnly()
        {
            using (Harness h = Harness.AutoDumpAnalysis())
            {
                h.MakeBackup("GameServer", "/src/Sol");
                // Same frames, so one hash; the Scan test shows that a larger last argument makes
                // an archive be taken earlier, so ServerArchive(1) goes first.
                h.MakeArchive("KR", ServerArchive(1), KeyFrames, 2);
                h.MakeArchive("KR", ServerArchive(2), KeyFrames, 1);

                h.RunRound();

                var log = h.Query("SELECT [FileName], [HashCode], [SavePath], [IsSave], [FileStatus] FROM [CrashDB].[dbo].[CrashLog] ORDER BY [FileName]");
                // The hash is read back rather than computed, and it names the save folder checked
                // below.
                int iHash = (int)log[0][1];
                string strSavePath = Path.Combine("Crash", "KR", "__Results", ResultName, iHash.ToString());
                Assert.Equal(new[] { ServerArchive(1), ServerArchive(2) }, log.Select(r => r[0]));
                // Every row must carry that hash and folder, IsSave 1 and FileStatus 0 (analysed).
                Assert.All(log, r => Assert.Equal(new object[] { iHash, strSavePath, 1, 0 }, r.Skip(1)));
                Assert.Equal(new[] { "Analysis Result.txt", ServerArchive(1), ServerArchive(2) }, Directory.GetFiles(h.In(strSavePath)).Select(Path.GetFileName).OrderBy(f => f));
                // The layout is a Stack Trace header, the frames, a FuncLine header and the source
                // entries, joined by CRLF with no trailing newline.
                Assert.Equal("Stack Trace:\r\n" + Stack + "\r\nFuncLine:\r\n[c:\\src\\world.cpp @ 42]",
                    File.ReadAllText(h.In(strSavePath, "Analysis Result.txt")));

                // Two archives yield a single CrashInfo row, since the second crash of that hash
                // only adds to CrashLog.
                var info = Assert.Single(h.Query("SELECT [HashCode], [StackTrace], [RepairStatus] FROM [CrashDB].[dbo].[CrashInfo]"));
                Assert.Equal(new object[] { iHash, Stack, 0 }, info);
                var version = Assert.Single(h.Query("SELECT * FROM [CrashDB].[dbo].[CrashVersion]"));
                Assert.Equal(new object[] { iHash, Harness.Version, "ServerBuild01", "[c:\\src\\world.cpp @ 42]", "/src/Sol" }, version);
                // The input folder ends empty because filed archives are moved out.
                Assert.Empty(Directory.GetFiles(h.TodayDir("KR")));
            }
        }

        [Fact]
        public void Filters_BelowBeginVersion_Repeated_NoSymbols()
        {
            using (Harness h = Harness.AutoDumpAnalysis())
            {
                // Because a CrashLog row for ServerArchive(1) already exists, its archive is
                // expected renamed Filter_Repeated_ plus twelve digits.
                h.AddCrashLog(ServerArchive(1), "KR", 0);
                h.MakeArchive("KR", ServerArchive(1), KeyFrames);
                // Its second part is lower than ClientArchive's 2101234, and the test expects it
                // filtered below the begin version.
                h.MakeArchive("KR", "ra_0991234_" + Harness.ProductName + "_00AABBCCDDEE_261213093002.zip", KeyFrames);
                h.MakeArchive("KR", ServerArchive(3, strName: "Short"), KeyFrames);
                h.MakeArchive("KR", ServerArchive(4, strVersion: "9.9.9.9"), KeyFrames);
                // Tools holds only Setup.exe and the GameServer build sits under Debug instead of
                // its returned folder, so ServerArchive(5) also finds no symbols.
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(h.In("Builds", "Tools")).FullName, "Setup.exe"), "");
                string strRelease = h.MakeBuild("GameServer");
                Directory.Move(strRelease, Path.Combine(Path.GetDirectoryName(strRelease), "Debug"));
                h.MakeArchive("KR", ServerArchive(5), KeyFrames);

                h.RunRound();

                string[] names = Directory.GetFiles(h.TodayDir("KR")).Select(Path.GetFileName).OrderBy(f => f).ToArray();
                Assert.Equal(5, names.Length);
                Assert.Matches(@"^Filter_\d{12}_ra_0991234_", names[0]);
                Assert.Equal("Filter_NoSymbols_" + ServerArchive(5), names[1]);
                Assert.Equal("Filter_NoSymbols_" + ServerArchive(3, strName: "Short"), names[2]);
                Assert.Equal("Filter_NoSymbols_" + ServerArchive(4, strVersion: "9.9.9.9"), names[3]);
                Assert.Matches(@"^Filter_Repeated_\d{12}_" + Regex.Escape(ServerArchive(1)) + "$", names[4]);
                // Only the preexisting row remains, since filtered archives add no CrashLog row.
                Assert.Single(h.Query("SELECT [FileName] FROM [CrashDB].[dbo].[CrashLog]"));
            }
        }

        [Fact]
        public void Binaries_FromBuildFolder_BackedUpThroughBackupApp_ForServerAndClient()
        {
            // Each archive kind gets a fresh harness; Item3 is the expected backup zip name, the
            // version for a server and the product name for a client.
            foreach (var archive in new[] { Tuple.Create("GameServer", ServerArchive(1), Harness.Version), Tuple.Create("Client", ClientArchive, Harness.ProductName) })
            {
                using (Harness h = Harness.AutoDumpAnalysis())
                {
                    // The build's exe is placed under Builds/Sol under another name, and that
                    // folder is expected back as SourcePath.
                    File.Copy(Path.Combine(h.MakeBuild(archive.Item1), archive.Item1 + ".exe"), h.In("Builds", "Sol", "LoginServer.exe"));
                    h.MakeArchive("KR", archive.Item2, archive.Item1 + "!CGame::Run+0x2a [c:\\src\\game.cpp @ 7]\n");

                    h.RunRound();

                    Assert.True(File.Exists(h.In("Backup", archive.Item1, archive.Item3 + ".zip")));
                    var version = Assert.Single(h.Query("SELECT [ProductName], [SourcePath] FROM [CrashDB].[dbo].[CrashVersion]"));
                    Assert.Equal(new object[] { archive.Item2.Split('_')[2], h.In("Builds", "Sol") }, version);
                }
            }
        }

        [Fact]
        public void Error_ArchiveRenamedAfterIt_AndLogged()
        {
            using (Harness h = Harness.AutoDumpAnalysis())
            {
                // Without a Backup folder the binary search fails, so the archive is expected
                // renamed with the error as prefix and the error logged in the day's log.
                Directory.Delete(h.In("Backup"));
                h.MakeArchive("KR", ServerArchive(1), KeyFrames);

                h.RunRound();

                Assert.Equal(new[] { "Search Binary Error_" + ServerArchive(1) }, Directory.GetFiles(h.TodayDir("KR")).Select(Path.GetFileName));
                Assert.Contains("Search Binary Error", File.ReadAllText(h.In(DateTime.Now.ToString("yyyy"), DateTime.Now.ToString("MM-dd"), "AnalysisError.log")));
            }
        }

        [Fact]
        public void Statuses_ZipError_And_NoFrame()
        {
            using (Harness h = Harness.AutoDumpAnalysis())
            {
                h.MakeBackup("GameServer", "/src/Sol");
                // Not a zip, so FileStatus 1 and hash 0 are expected.
                File.WriteAllText(Path.Combine(h.TodayDir("KR"), ServerArchive(1)), "not a zip");
                // Empty frame text yields FileStatus 2 and hash 0; both archives still leave the
                // input folder.
                h.MakeArchive("KR", ServerArchive(2), "");

                h.RunRound();

                var log = h.Query("SELECT [FileName], [HashCode], [FileStatus] FROM [CrashDB].[dbo].[CrashLog] ORDER BY [FileName]");
                Assert.Equal(new object[] { ServerArchive(1), 0, 1 }, log[0]);
                Assert.Equal(new object[] { ServerArchive(2), 0, 2 }, log[1]);
                Assert.Empty(Directory.GetFiles(h.TodayDir("KR")));
            }
        }

        [Fact]
        public void Filing_Ignore_TheFourthOfAHashToTemporariness_OldTemporarinessDeleted()
        {
            using (Harness h = Harness.AutoDumpAnalysis())
            {
                h.MakeBackup("GameServer", "/src/Sol");
                // Ages 10, then 8 down to 5, so archives are taken in order 1 to 5.
                h.MakeArchive("KR", ServerArchive(1), IgnoredFrames, 10);
                for (int i = 2; i <= 5; i++)
                    h.MakeArchive("KR", ServerArchive(i), KeyFrames, 10 - i);
                // This folder from an earlier day is expected to be deleted by the round.
                string strOld = Directory.CreateDirectory(h.In("Crash", "KR", "__Results", "_Temporariness", "2020-01-01")).FullName;

                h.RunRound();

                var log = h.Query("SELECT [FileName], [HashCode] FROM [CrashDB].[dbo].[CrashLog] ORDER BY [FileName]");
                // ORDER BY FileName puts ServerArchive(1), the ignored hash, first and
                // ServerArchive(2) second.
                string strIgnoreHash = log[0][1].ToString(), strHash = log[1][1].ToString();
                Assert.True(File.Exists(h.In("Crash", "KR", "__Results", ResultName, "Ignore", strIgnoreHash, ServerArchive(1))));
                var info = h.Query("SELECT [HashCode], [RepairStatus] FROM [CrashDB].[dbo].[CrashInfo] ORDER BY [RepairStatus]");
                Assert.Equal(new[] { strHash + " 0", strIgnoreHash + " 1" }, info.Select(r => r[0] + " " + r[1]));

                // Archives 2 to 4 fill the hash's result folder and the fourth of that hash,
                // ServerArchive(5), goes to today's _Temporariness folder.
                Assert.Equal(new[] { ServerArchive(2), ServerArchive(3), ServerArchive(4) },
                    Directory.GetFiles(h.In("Crash", "KR", "__Results", ResultName, strHash), "*.zip").Select(Path.GetFileName).OrderBy(f => f));
                Assert.True(File.Exists(h.In("Crash", "KR", "__Results", "_Temporariness", DateTime.Now.ToString("yyyy-MM-dd"), ResultName, strHash, ServerArchive(5))));
                Assert.False(Directory.Exists(strOld));
            }
        }

        [Fact]
        public void Scan_TakesFivePartNamesWithoutFilter_OldestFirst_UpToMaxProcessTimes()
        {
            // The 2 is expected to cap one round at two archives.
            using (Harness h = Harness.AutoDumpAnalysis("KR", 2))
            {
                string strToday = h.TodayDir("KR");
                h.MakeArchive("KR", ServerArchive(1, strName: "Short"), "", 1);
                h.MakeArchive("KR", ServerArchive(2, strName: "Short"), "", 3);
                h.MakeArchive("KR", ServerArchive(3, strName: "Short"), "", 2);
                // Neither a two-part name nor one starting with Filter_ is taken; both are
                // expected to stay in place.
                File.WriteAllText(Path.Combine(strToday, "GameServer_" + Harness.Version + ".zip"), "");
                File.WriteAllText(Path.Combine(strToday, "Filter_A_B_C_D.zip"), "");

                string strOutput = h.RunRound();

                // Arguments 3 and 2 are the oldest, so archives 2 then 3 are printed and archive 1
                // waits.
                Assert.Equal(new[] { ServerArchive(2, strName: "Short"), ServerArchive(3, strName: "Short") },
                    Regex.Matches(strOutput, "File Name : (.*)").Cast<Match>().Select(m => m.Groups[1].Value.Trim()));
                Assert.True(File.Exists(Path.Combine(strToday, "GameServer_" + Harness.Version + ".zip")));
                Assert.True(File.Exists(Path.Combine(strToday, "Filter_A_B_C_D.zip")));
            }
        }
    }
}
