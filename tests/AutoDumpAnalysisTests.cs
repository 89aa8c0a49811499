/*
 * Checks a round's per-country statistics and folder-scan messages, that the error log writes only
 * buffered messages into a dated folder under the working directory, and that failed SQL
 * statements reach SqlClient's callers as SqlException.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using AutoDumpAnalysis;
using Xunit;

namespace Security.Tests
{
    public class AutoDumpAnalysisTests
    {
        [Fact]
        public void Start_PrintsEachCountrysStatistics_AndScansTodaysFolders()
        {
            using (Harness h = Harness.AutoDumpAnalysis("KR,TW"))
            {
                // KR gets statuses 0 and 1 and TW gets two of status 2, giving the totals asserted
                // below.
                h.AddCrashLog("a.zip", "KR", 0);
                h.AddCrashLog("b.zip", "KR", 1);
                h.AddCrashLog("c.zip", "TW", 2);
                h.AddCrashLog("d.zip", "TW", 2);
                // KR's folder for today exists but is empty while TW's is missing, so each gets
                // its own message.
                h.TodayDir("KR");

                string strOutput = h.RunRound();

                Assert.Contains("KR : 2 Archives, 1 Analysed, 1 Zip Error, 0 No Result", strOutput);
                Assert.Contains("TW : 2 Archives, 0 Analysed, 0 Zip Error, 2 No Result", strOutput);
                Assert.Contains("KR : Get File List" + Environment.NewLine + "No File!", strOutput);
                Assert.Contains(h.In("Crash", "TW", DateTime.Now.ToString("yyyy"), DateTime.Now.ToString("MM-dd")) + " does not exist!", strOutput);
            }
        }

        [Fact]
        public void Log_WritesOnlyBufferedMessages_UnderWorkingFolder()
        {
            string strDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"))).FullName;
            string strOld = Environment.CurrentDirectory;
            try
            {
                // The log path follows the current directory, so an empty temp folder is swapped
                // in and the old directory is restored in finally.
                Environment.CurrentDirectory = strDir;
                // A flush with nothing buffered must create no folder or file.
                Log.Flush();
                Assert.Empty(Directory.GetFileSystemEntries(strDir));

                Log.AddMessage("Zip File Does Not Exist!");
                Log.Flush();
                string strLog = Path.Combine(strDir, DateTime.Now.ToString("yyyy"), DateTime.Now.ToString("MM-dd"), "AnalysisError.log");
                // Each entry ends with a tab, the message and CRLF; the text before the tab isn't
                // checked.
                Assert.EndsWith("\tZip File Does Not Exist!\r\n", File.ReadAllText(strLog));
            }
            finally
            {
                Environment.CurrentDirectory = strOld;
                Directory.Delete(strDir, true);
            }
        }

        [Fact]
        public void SqlClient_FailedStatement_ReachesTheCaller()
        {
            using (Harness h = Harness.AutoDumpAnalysis())
            {
                SqlClient sqlclient = new SqlClient(h.Server, "CrashDB", "sa", "sa");
                // A missing table makes the server report an error, which both methods must pass
                // on as SqlException.
                Assert.Throws<SqlException>(() => sqlclient.Sql_ExecuteCmd("DELETE FROM [CrashDB].[dbo].[NoSuchTable]"));
                Assert.Throws<SqlException>(() => sqlclient.Sql_SelectCmd("SELECT COUNT(*) FROM [CrashDB].[dbo].[NoSuchTable]"));
            }
        }
    }
}
