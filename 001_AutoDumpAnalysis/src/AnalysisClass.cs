/*
 * Runs an endless crash-archive processing loop. The constructor loads settings from
 * AutoDumpAnalysis.ini beside the executable. Analysis then repeats a pass: it refreshes
 * statistics through AnalyzeResult, scans today's folder for each country under every source path,
 * and hands the oldest matching zip archives to AnalysisProcess one at a time. After each folder
 * it prunes month-old subfolders from that country's temporary results area. Log keeps timestamped
 * messages in memory, and Analysis has Flush append them to a dated file after every country.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Data.SqlClient;
using ctSBIntegratedControl;

namespace AutoDumpAnalysis
{
    class AnalysisClass
    {
        /// <summary>
        /// Public statics are filled by the constructor and can be read without an instance.
        /// </summary>
        static public string m_strFilterKey = "";
        static public string m_strSqlDBName = "";
        static public string m_strBinaryPath = "";
        static public string[] m_arrayBinarySource = null;

        int m_iProcessTimes;
        int m_iMaxProcessTimes;
        int m_iNoFilesCount;
        string[] m_arraySourcePath;
        string[] m_arrayCountry;
        string m_strSqlIP;
        string m_strSqlUserName;
        string m_strSqlPassword;
        string m_strBeginVersion;
        AnalyzeResult Statistics;

        public AnalysisClass()
        {
            m_iProcessTimes = 0;
            m_iNoFilesCount = 0;

            IniFunc.Ini ini = new IniFunc.Ini(AppDomain.CurrentDomain.BaseDirectory + "AutoDumpAnalysis.ini");
            // Split on an empty setting gives a one-element array holding an empty string, so an
            // absent entry still yields one path or country.
            m_arraySourcePath = ini.Read("Crash", "SourcePath", "").Split(',');
            m_arrayCountry = ini.Read("Crash", "Countries", "").Split(',');
            m_iMaxProcessTimes = ini.ReadInt("Crash", "MaxProcessTimes", 100);
            m_arrayBinarySource = ini.Read("Symbols", "BinarySource", "\\\\symbols.example").Split(',');
            m_strSqlIP = ini.Read("Database", "DBServerIP", "");
            m_strSqlUserName = ini.Read("Database", "UserName", "");
            m_strSqlPassword = ini.Read("Database", "Password", "");
            m_strSqlDBName = ini.Read("Database", "DBName", "");
            m_strBinaryPath = ini.Read("Symbols", "BinaryPath", "");
            m_strBeginVersion = ini.Read("Symbols", "BeginVersion", "");
            // Dots are stripped so a version such as 1.2.3 becomes 123, which Analysis turns into
            // an integer.
            m_strBeginVersion = m_strBeginVersion.Replace(".", "");

            Statistics = new AnalyzeResult();
        }

        public void Analysis()
        {
            SqlClient sqlclient = null;
            // An empty or non-numeric BeginVersion makes int.Parse throw here, before the loop
            // starts.
            int iBeginVersion = int.Parse(m_strBeginVersion);
            Log.AddMessage("Start!!");
            Log.Flush();

            // The loop has no exit; only an exception escaping the per-country try, such as one
            // from Log.Flush, ends it.
            while (true)
            {
                if (sqlclient == null)
                {
                    sqlclient = new SqlClient(m_strSqlIP, m_strSqlDBName, m_strSqlUserName, m_strSqlPassword);
                }
                if (Statistics == null)
                {
                    Statistics = new AnalyzeResult();
                }

                Statistics.Analyze(sqlclient, m_arrayCountry);

                // The counter counts consecutive scans of existing folders that found no archives,
                // capped at countries × paths. With 2 countries and 3 paths, six empty scans in a
                // row trigger the three-minute wait. Any folder with files resets the count, and
                // missing folders leave it unchanged.
                if (m_iNoFilesCount == (m_arrayCountry.Length * m_arraySourcePath.Length))
                {//當一輪都沒有檔案時，等待X分鐘
                    Console.WriteLine("{0} Waiting 3 minutes", DateTime.Now.ToString("HH:mm:ss"));
                    Thread.Sleep(180000);
                    m_iNoFilesCount = 0;
                }

                foreach (string strCountry in m_arrayCountry)
                {
                    // An exception ends the remaining source paths for this country only; the next
                    // country is still scanned.
                    try
                    {
                        foreach (string strPath in m_arraySourcePath)
                        {
                            // Only today's folder is scanned (<source>/<country>/<yyyy>/<MM-dd>),
                            // so archives left in an earlier day's folder are not picked up after
                            // the date changes.
                            DirectoryInfo Current_DI = new DirectoryInfo(strPath + Path.DirectorySeparatorChar + strCountry + Path.DirectorySeparatorChar + DateTime.Now.ToString("yyyy") + Path.DirectorySeparatorChar + DateTime.Now.ToString("MM-dd"));
                            if (!Current_DI.Exists)
                            {
                                Console.WriteLine("{0} does not exist!", Current_DI.FullName);
                                continue;
                            }

                            Console.WriteLine("{0} : Get File List", strCountry);

                            List<FileInfo> AllFileList = new List<FileInfo>(Current_DI.GetFiles("*.zip"));
                            List<FileInfo> FileList = new List<FileInfo>();
                            foreach (FileInfo fiCurrent in AllFileList)
                            {
                                // Accepts only names that split on '_' into exactly five pieces
                                // (four underscores), and leaves out names containing "Filter_".
                                if (fiCurrent.Name.Split('_').Length == 5 && !fiCurrent.Name.Contains("Filter_"))
                                {
                                    FileList.Add(fiCurrent);
                                }
                            }
                            AllFileList.Clear();

                            if (FileList.Count == 0)
                            {
                                if (m_iNoFilesCount < (m_arrayCountry.Length * m_arraySourcePath.Length))
                                    m_iNoFilesCount++;
                                Console.WriteLine("No File!");
                                continue;
                            }
                            else
                            {
                                if (m_iNoFilesCount > 0)
                                    m_iNoFilesCount = 0;
                            }

                            Console.WriteLine("Sorting");
                            // Ascending last-write order puts the oldest archives first.
                            FileList.Sort(new LastWriteCompare());

                            // No more than MaxProcessTimes archives (default 100) are handled per
                            // folder per pass. With 250 matches and the default, only the 100
                            // oldest run.
                            if (FileList.Count >= m_iMaxProcessTimes)
                            {
                                m_iProcessTimes = m_iMaxProcessTimes;
                            }
                            else
                            {
                                m_iProcessTimes = FileList.Count;
                            }

                            for (int i = 0; i < m_iProcessTimes; i++)
                            {
                                FileInfo fiCurrent = FileList[i];
                                if (!fiCurrent.Exists)
                                {
                                    Console.WriteLine("Zip File Does Not Exist!");
                                    Log.AddMessage("Zip File Does Not Exist!");
                                    continue;
                                }

                                Console.WriteLine("\n{0} Run {1}/{2}", strCountry, i + 1, m_iProcessTimes);
                                if (!fiCurrent.Exists)
                                {
                                    Console.WriteLine("{0} can't be found", fiCurrent.Name);
                                    continue;
                                }
                                Console.WriteLine("File Name : {0}", fiCurrent.Name);

                                // Each archive gets its own AnalysisProcess, which shares the one
                                // SqlClient and the parsed begin version.
                                AnalysisProcess ap = new AnalysisProcess(fiCurrent, sqlclient, iBeginVersion, strPath, strCountry);
                                ap.ProcessStart();
                            }

                            //Clean temporariness that have been created more than one month.
                            string strTemporarinessPath = string.Format(@"{0}\__Results\_Temporariness".Replace('\\', Path.DirectorySeparatorChar), strPath + Path.DirectorySeparatorChar + strCountry);
                            if (Directory.Exists(strTemporarinessPath))
                            {
                                string[] arrayDirCreationPath = Directory.GetDirectories(strTemporarinessPath);
                                foreach (string strDirCreationPath in arrayDirCreationPath)
                                {
                                    // The first ten characters of each subfolder name are read as
                                    // its date. A shorter name makes Substring throw, and text
                                    // that is not a date makes DateTime.Parse throw; either lands
                                    // in the catch and skips this country's remaining paths.
                                    string strCreationTime = strDirCreationPath.Substring(strDirCreationPath.LastIndexOf(Path.DirectorySeparatorChar) + 1, 10);
                                    DateTime dtCreationTime = DateTime.Parse(strCreationTime);
                                    // A folder is deleted only when its date plus one month is
                                    // strictly earlier than today.
                                    if (DateTime.Compare(dtCreationTime.AddMonths(1), DateTime.Now.Date) < 0)
                                    {
                                        Directory.Delete(strDirCreationPath, true);
                                    }
                                }
                            }

                            Thread.Sleep(1000);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        Log.AddMessage(ex.Message);
                    }

                    Log.Flush();
                }
            }
        }
    }

    /// <summary>
    /// Orders files by ascending LastWriteTime, so the earliest written comes first.
    /// </summary>
    public class LastWriteCompare : IComparer<FileInfo>
    {
        public int Compare(FileInfo x, FileInfo y)
        {
            return x.LastWriteTime.CompareTo(y.LastWriteTime);
        }
    }

    /// <summary>
    /// Orders directory paths by the creation time the file system reports for each.
    /// </summary>
    public class DirCreationTimeCompare : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            return Directory.GetCreationTime(x).CompareTo(Directory.GetCreationTime(y));
        }
    }

    /// <summary>
    /// Collects messages in one static buffer and writes them to disk only when Flush is called.
    /// </summary>
    public class Log
    {
        public static void AddMessage(string strMessage)
        {
            // Each entry is prefixed with HH:mm:ss and a tab, and ends with CRLF.
            m_strMessage += string.Format("{0:HH}:{0:mm}:{0:ss}\t{1}\r\n", DateTime.Now, strMessage);
        }

        public static void Flush()
        {
            // The yyyy/MM-dd folder is relative to the current working directory, not to the
            // executable's folder.
            string strPath = string.Format("{0:yyyy}{1}{0:MM-dd}", DateTime.Now, Path.DirectorySeparatorChar);
            string strLogName = "AnalysisError.log";
            try
            {
                // An empty buffer returns at once, without creating a folder or file.
                if (m_strMessage.Length == 0)
                    return;
                if (!Directory.Exists(strPath))
                {
                    Directory.CreateDirectory(strPath);
                }
                strLogName = strPath + Path.DirectorySeparatorChar + strLogName;
                // Append mode keeps earlier entries from the same day. FileShare.ReadWrite lets
                // other handles read or write the file while it is open.
                using (FileStream file = new FileStream(strLogName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    StreamWriter sw = new StreamWriter(file);
                    sw.Write(m_strMessage);
                    sw.Close();
                    // The buffer is cleared only after a successful write. If writing fails, the
                    // messages stay buffered and the exception goes to the caller.
                    m_strMessage = string.Empty;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// All callers share this buffer for the whole process.
        /// </summary>
        static private string m_strMessage = "";
    }
}
