/*
 * Gives each test its own temp folder with a copy of a built program in app/, then runs that
 * program with Root as its working directory and captures its standard output. The fixture
 * builders lay out the Builds, Backup and Crash trees the programs read, using copies of this test
 * assembly as exe and pdb so that the version info is known. For AutoDumpAnalysis, it also starts
 * a local database server process on a free port and writes the program's ini to point at it;
 * Query and AddCrashLog use the same server. Dispose kills that process and then deletes Root.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// A working folder with a copy of a built program's folder in app/; for AutoDumpAnalysis also
    /// the SQL Server stand-in on a free port, with its data file in the working folder.
    /// </summary>
    sealed class Harness : IDisposable
    {
        public const string Version = "2.1.0.1234";    // this assembly's ProductVersion
        public const string ProductName = "ClientBuild01"; // and its ProductName

        /// <summary>
        /// The GUID gives every Harness a separate folder, so tests do not share files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string AppDir;
        /// <summary>
        /// Set in "host,port" form, which is what SqlClient's Data Source accepts; it is assigned
        /// only by AutoDumpAnalysis.
        /// </summary>
        public string Server;
        private Process m_sqlServer;

        /// <summary>Copies the built program's folder, but not a binary cache that a run by hand left in it.</summary>
        public Harness(string strProgramDir)
        {
            AppDir = Path.Combine(Root, "app");
            CopyDir(BuiltDir(strProgramDir), AppDir);
        }

        private static string BuiltDir(string strKey)
        {
            // Finds the AssemblyMetadata attribute whose key matches, such as "BackupAppDir";
            // First throws if no such key exists.
            return typeof(Harness).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == strKey).Value;
        }

        public static Harness AutoDumpAnalysis(string strCountries = "KR", int iMaxProcessTimes = 100)
        {
            Harness h = new Harness("AutoDumpAnalysisDir");
            // Binding to port 0 lets the OS pick a free port, which is read and then released so
            // the server can bind it.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int iPort = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The server's working directory is Root, so db.sqlite is created there and deleted
            // with Root.
            h.m_sqlServer = Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SqlServer.exe"), iPort + " db.sqlite", h.Root);
            // ReadLine blocks until the server prints its first line, so the ini and queries are
            // used only once it is listening.
            Assert.StartsWith("Listening", h.m_sqlServer.StandardOutput.ReadLine());
            h.Server = "127.0.0.1," + iPort;
            // The relative paths Crash, Builds and Backup resolve under Root, because Run and
            // RunRound start the programs there.
            File.WriteAllText(Path.Combine(h.AppDir, "AutoDumpAnalysis.ini"), string.Format(
                "[Crash]\nSourcePath=Crash\nCountries={0}\nMaxProcessTimes={1}\n[Symbols]\nBinarySource=Builds\nBinaryPath=Backup\nBeginVersion=1.0.0\n" +
                "[Database]\nDBServerIP={2}\nUserName=sa\nPassword=sa\nDBName=CrashDB\n", strCountries, iMaxProcessTimes, h.Server));
            Directory.CreateDirectory(Path.Combine(h.Root, "Backup"));
            Directory.CreateDirectory(Path.Combine(h.Root, "Builds"));
            return h;
        }

        private static Process Start(string strExe, string strArgs, string strWorkDir)
        {
            ProcessStartInfo info = new ProcessStartInfo(strExe, strArgs);
            info.WorkingDirectory = strWorkDir;
            // Redirecting standard output requires UseShellExecute to be false.
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }

        /// <summary>Runs a program of app/ to its end and returns what it printed.</summary>
        public string Run(string strExe, string strArgs)
        {
            using (Process proc = Start(Path.Combine(AppDir, strExe), strArgs, Root))
            {
                // Reading all output before WaitForExit keeps the child from blocking on a full
                // pipe.
                string strOutput = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                return strOutput;
            }
        }

        /// <summary>Runs AutoDumpAnalysis.exe until its second round begins; returns the first round's output.</summary>
        public string RunRound()
        {
            StringBuilder sbOutput = new StringBuilder();
            using (Process proc = Start(Path.Combine(AppDir, "AutoDumpAnalysis.exe"), "", Root))
            using (new System.Threading.Timer(_ => proc.Kill(), null, 60000, System.Threading.Timeout.Infinite))
            {
                // The first line ending in " Statistics" is kept and the second stops the loop, so
                // the result holds everything printed before that second marker. A hung program is
                // killed by the 60-second timer, which ends the stream and makes the assertion
                // report the output so far.
                int iRounds = 0;
                string strLine;
                while ((strLine = proc.StandardOutput.ReadLine()) != null)
                {
                    if (strLine.EndsWith(" Statistics") && ++iRounds == 2)
                        break;
                    sbOutput.AppendLine(strLine);
                }
                // After the second marker the program keeps running, so it is killed here.
                if (iRounds == 2 && !proc.HasExited)
                    proc.Kill();
                proc.WaitForExit();
                Assert.True(iRounds == 2, "The round did not end:\n" + sbOutput);
            }
            return sbOutput.ToString();
        }

        public string In(params string[] parts)
        {
            // Root is prepended to the parts, so In("Backup", "App") gives Root/Backup/App.
            return Path.Combine(new[] { Root }.Concat(parts).ToArray());
        }

        public string TodayDir(string strCountry)
        {
            // The date folders come from the local clock, giving Crash/country/yyyy/MM-dd.
            return Directory.CreateDirectory(In("Crash", strCountry, DateTime.Now.ToString("yyyy"), DateTime.Now.ToString("MM-dd"))).FullName;
        }

        /// <summary>A crash archive holding a stand-in dump: one frame a line.</summary>
        public void MakeArchive(string strCountry, string strName, string strFrames, int iAgeMinutes = 0)
        {
            string strZip = Path.Combine(TodayDir(strCountry), strName);
            using (ZipArchive zip = ZipFile.Open(strZip, ZipArchiveMode.Create))
            using (StreamWriter sw = new StreamWriter(zip.CreateEntry("crash.dmp").Open()))
                sw.Write(strFrames);
            // Moving the write time back by iAgeMinutes makes the archive look older; 0 leaves it
            // at the current time.
            File.SetLastWriteTime(strZip, DateTime.Now.AddMinutes(-iAgeMinutes));
        }

        /// <summary>A Release folder of a build under Builds, holding exe and pdb (copies of this assembly) under a .sln folder.</summary>
        public string MakeBuild(string strExeName)
        {
            // Every build shares Builds/Sol and its empty Sol.sln, so repeated calls put projects
            // side by side under one solution.
            string strSln = Directory.CreateDirectory(In("Builds", "Sol")).FullName;
            File.WriteAllText(Path.Combine(strSln, "Sol.sln"), "");
            return CopySelf(Path.Combine(strSln, strExeName, "bin", "Release"), strExeName);
        }

        /// <summary>A backup as BackupApp leaves it: BinaryPath/exe name/version.zip.</summary>
        public void MakeBackup(string strExeName, string strSourcePath)
        {
            // The version folder is zipped with its base directory included, so entries sit under
            // "version/", as BackupApp produces them. The folder is then deleted.
            string strDir = CopySelf(In("Backup", strExeName, Version), strExeName);
            File.WriteAllText(Path.Combine(strDir, "Source Path.txt"), strSourcePath);
            ZipFile.CreateFromDirectory(strDir, strDir + ".zip", CompressionLevel.Fastest, true);
            Directory.Delete(strDir, true);
        }

        private static string CopySelf(string strDir, string strExeName)
        {
            // The copies carry this assembly's ProductVersion and ProductName. The .pdb must sit
            // beside the assembly, and File.Copy throws if a target already exists.
            string strSelf = typeof(Harness).Assembly.Location;
            Directory.CreateDirectory(strDir);
            File.Copy(strSelf, Path.Combine(strDir, strExeName + ".exe"));
            File.Copy(Path.ChangeExtension(strSelf, ".pdb"), Path.Combine(strDir, strExeName + ".pdb"));
            return strDir;
        }

        public List<object[]> Query(string strSql, params SqlParameter[] parameters)
        {
            List<object[]> rows = new List<object[]>();
            // No initial catalog is given, so SQL must name the database, as AddCrashLog does.
            using (SqlConnection conn = new SqlConnection("Data Source=" + Server + ";User ID=sa;Password=sa"))
            using (SqlCommand cmd = new SqlCommand(strSql, conn))
            {
                cmd.Parameters.AddRange(parameters);
                conn.Open();
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        // GetValues fills the row in column order, with DBNull for null columns.
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        public void AddCrashLog(string strFileName, string strCountry, int iFileStatus)
        {
            // Reusing @zero, @text and @time puts the same value in several columns. Casting 0 to
            // object keeps the SqlParameter(string, object) overload, because a literal 0 would
            // otherwise convert to SqlDbType.
            Query(@"INSERT INTO [CrashDB].[dbo].[CrashLog] ([FileName], [HashCode], [Country], [Type], [ProductVersion], [ProductName],
                    [MacAddress], [SavePath], [IsSave], [ProducesTime], [AnalysisTime], [FileStatus])
                    VALUES (@name, @zero, @country, @text, @text, @text, @text, @text, @zero, @time, @time, @status)",
                new SqlParameter("@name", strFileName), new SqlParameter("@zero", (object)0), new SqlParameter("@country", strCountry),
                new SqlParameter("@text", "GameServer"), new SqlParameter("@time", "2026/12/13 10:00:00"), new SqlParameter("@status", iFileStatus));
        }

        private static void CopyDir(string strFrom, string strTo)
        {
            Directory.CreateDirectory(strTo);
            // The filter is checked at every level of the recursion, so the cache folder is
            // skipped wherever it sits.
            foreach (string strDir in Directory.GetDirectories(strFrom).Where(d => !d.EndsWith("Temp" + Path.DirectorySeparatorChar + "Binary")))
                CopyDir(strDir, Path.Combine(strTo, Path.GetFileName(strDir)));
            foreach (string strFile in Directory.GetFiles(strFrom))
                File.Copy(strFile, Path.Combine(strTo, Path.GetFileName(strFile)));
        }

        public void Dispose()
        {
            // Only a harness made by AutoDumpAnalysis has a server process.
            if (m_sqlServer != null)
            {
                m_sqlServer.Kill();
                m_sqlServer.Dispose();
            }
            // Recursive delete removes the copied program, the fixtures and the database file,
            // after the server has been killed.
            Directory.Delete(Root, true);
        }
    }
}
