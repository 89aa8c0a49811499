/*
 * Handles one downloaded crash-dump zip from start to end. The zip name is split on underscores,
 * and its fields drive every step: the version and duplicate filters, the symbol lookup, the
 * result paths and the database rows. SearchBinaryBackup finds or unpacks matching symbols and
 * sets the static AnalysisClass.m_strFilterKey, which the stack hashing and the Ignore
 * classification read later, so it must run before analysis. ProcessZipFile moves the zip and sets
 * m_iSave before WriteCrashLog stores that value, then CrashInfo and CrashVersion get one row per
 * new hash or per new hash-version-name triple. The finally block clears temp folders, the
 * instance fields and the static filter key, so each instance handles a single ProcessStart call.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Data;

namespace AutoDumpAnalysis
{
    /// <summary>
    /// Per-zip worker; after ProcessStart its fields are nulled, so calling ProcessStart again on
    /// the same instance would fail on the null zip.
    /// </summary>
    class AnalysisProcess
    {
        private FileInfo m_ZipFile;
        private SqlClient m_SqlCli;
        private string[] m_arraySplitZipName;
        /// <summary>
        /// Root under which ProcessZipFile builds the country-specific __Results tree.
        /// </summary>
        private string m_SourcePath;
        private string m_Country;
        /// <summary>
        /// Per-zip extraction folder under BaseDirectory/Temp/Dump; the cleanup steps delete every
        /// subfolder of its parent, not only this one.
        /// </summary>
        private string m_strDumpDir;
        private string m_strDumpFile;
        private int m_iBeginVersion;
        /// <summary>
        /// Stays 0 unless ProcessZipFile copied the zip into a result folder; WriteCrashLog stores
        /// it as IsSave.
        /// </summary>
        private int m_iSave;
        /// <summary>
        /// Set once DumpAnalysis has run; the finally block deletes a leftover zip only when this
        /// is true.
        /// </summary>
        private bool m_bIsAnalyzed;

        public AnalysisProcess(FileInfo fileinf, SqlClient sqlCli, int iBeginVersion, string strSource, string strCountry)
        {
            m_ZipFile = fileinf;
            m_SqlCli = sqlCli;
            // Indexes 0 to 4 are read later (index 3 as MacAddress, index 4 as the timestamp), so
            // a name with fewer fields throws IndexOutOfRangeException at whichever step reaches
            // the missing index.
            m_arraySplitZipName = m_ZipFile.Name.Split('_');
            m_iBeginVersion = iBeginVersion;
            m_SourcePath = strSource;
            m_Country = strCountry;
            // The folder name is the zip name up to its first dot, e.g. "ra_105x_Name.zip" gives
            // Temp/Dump/ra_105x_Name; a name with no dot makes Remove(-1) throw in the
            // constructor.
            m_strDumpDir = AppDomain.CurrentDomain.BaseDirectory + "Temp" + Path.DirectorySeparatorChar + "Dump" + Path.DirectorySeparatorChar + m_ZipFile.Name.Remove(m_ZipFile.Name.IndexOf('.'));
            m_strDumpFile = "";
            m_iSave = 0;
            m_bIsAnalyzed = false;
        }

        public void ProcessStart()
        {
            try
            {
                // For "ra" names the first three characters of field 1 are parsed as a number,
                // e.g. "105abc" gives 105; non-digits make Parse throw, which lands in the catch
                // block.
                if (m_arraySplitZipName[0].ToLower().Equals("ra"))
                {
                    string strVersion = m_arraySplitZipName[1].Substring(0, 3);
                    int iVersion = Int32.Parse(strVersion);
                    if (iVersion < m_iBeginVersion)
                    {
                        m_ZipFile.CopyTo(m_ZipFile.Directory.FullName + Path.DirectorySeparatorChar + "Filter_" + DateTime.Now.ToString("yyMMddHHmmss") + "_" + m_ZipFile.Name, true);
                        m_ZipFile.Delete();
                        return;
                    }
                }

                //filter the Repeated files
                string strCondition = string.Format("WHERE [FileName] = '{0}'", SqlText(m_ZipFile.Name));
                // A file name already present in CrashLog counts as a repeat download and is set
                // aside under a Filter_Repeated_ copy.
                if (DBExistCount("[CrashLog]", strCondition) > 0)
                {
                    Log.AddMessage(string.Format("{0} Downloading Repeatedly", m_ZipFile.Name));
                    m_ZipFile.CopyTo(m_ZipFile.Directory.FullName + Path.DirectorySeparatorChar + "Filter_Repeated_" + DateTime.Now.ToString("yyMMddHHmmss") + "_" + m_ZipFile.Name, true);
                    m_ZipFile.Delete();
                    return;
                }

                strCondition = "";

                // Returns "" when no symbols can be found; it also sets the filter key used from
                // here on.
                string strBinaryBackupPath = SearchBinaryBackup();
                if (strBinaryBackupPath == "")
                {
                    m_ZipFile.CopyTo(m_ZipFile.Directory.FullName + Path.DirectorySeparatorChar + "Filter_NoSymbols_" + m_ZipFile.Name, true);
                    m_ZipFile.Delete();
                    Log.AddMessage(string.Format("Search Binary Error {0}", "Filter_NoSymbols_" + m_ZipFile.Name));
                    return;
                }

                string[] Files = Directory.GetFiles(strBinaryBackupPath);
                // A symbol folder with at most one file is deleted and the zip is left untouched,
                // since m_bIsAnalyzed is still false, so a later run can retry it.
                if (Files.Length <= 1)
                {
                    Directory.Delete(strBinaryBackupPath, true);
                    return;
                }

                Console.WriteLine("Extract Dump Zip!");
                if (!File.Exists(m_ZipFile.FullName))
                {
                    Console.WriteLine("Zip Doesn't Exist!");
                    return;
                }
                // On a failed extraction the zip is logged with FileStatus 1 and deleted.
                bool bResult = ZipFunc.Zip.UnZipSubFile(m_ZipFile.FullName, m_strDumpDir, true);
                if (!bResult)
                {
                    WriteCrashLog(0, 1, "");
                    m_ZipFile.Delete();
                    Console.WriteLine("Deleting {0}", m_ZipFile.FullName);
                    return;
                }

                // Takes the first top-level file ending in ".dmp" (case-sensitive); if none exists
                // nothing is analyzed and the zip stays in place.
                foreach (string strTmp in Directory.GetFiles(m_strDumpDir))
                {
                    if (strTmp.EndsWith(".dmp"))
                    {
                        m_strDumpFile = strTmp;
                        break;
                    }
                }

                if (m_strDumpFile != "")
                {
                    DumpAnalysis objDumpAnalysis = new DumpAnalysis(m_strDumpFile, strBinaryBackupPath);
                    StructDumpResult Result = objDumpAnalysis.DumpAnalysisFunc();
                    objDumpAnalysis = null;
                    // Set before the early returns below so the finally block removes the zip on
                    // any later path.
                    m_bIsAnalyzed = true;

                    // The bucket hash comes from the lowercased stack split on '\n': the first
                    // three lines containing the filter key are concatenated. For example,
                    // "x\nclient!a\nclient!b\nclient!c\nclient!d" hashes
                    // "client!aclient!bclient!c", and a stack with no matching line hashes the
                    // empty string.
                    string strFunc = Result.FuncName.ToLower();
                    int iCount = 0;
                    StringBuilder sbStack = new StringBuilder();
                    foreach (string item in strFunc.Split('\n'))
                    {
                        if (item.IndexOf(AnalysisClass.m_strFilterKey, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            if (iCount >= 3)
                            {
                                break;
                            }
                            sbStack.Append(item);

                            iCount++;
                        }
                    }
                    int HashCode_Last = sbStack.ToString().GetHashCode();
                    sbStack.Remove(0, sbStack.Length);

                    // With no function name and no line the dump counts as unanalyzable:
                    // FileStatus 2 is logged and the zip is deleted.
                    if (Result.FuncLine == "" && Result.FuncName == "")
                    {
                        WriteCrashLog(0, 2, "");
                        m_ZipFile.Delete();
                        Console.WriteLine("No Result And Deleting {0}, File Size: {1} bytes!", m_ZipFile.FullName, m_ZipFile.Length);
                        return;
                    }

                    //转换为换行
                    Result.FuncName = Result.FuncName.Replace("\n", Environment.NewLine);
                    Result.FuncLine = Result.FuncLine.Replace("\n", Environment.NewLine);

                    // Must run before WriteCrashLog, because it moves the zip, sets m_iSave and
                    // returns the folder stored as SavePath.
                    string SavePath = ProcessZipFile(m_ZipFile, Result, HashCode_Last, m_SourcePath + Path.DirectorySeparatorChar + m_Country);
                    string slnPath = GetSlnPath(strBinaryBackupPath);

                    // FileStatus 0 marks a successfully analyzed zip.
                    WriteCrashLog(HashCode_Last, 0, SavePath);

                    strCondition = string.Format("WHERE [HashCode] = {0}", HashCode_Last);
                    // CrashInfo holds one row per hash, so the stack trace of the first zip seen
                    // for a hash is the one kept.
                    if (DBExistCount("[CrashInfo]", strCondition) == 0)
                    {
                        RepairStatus eRepairStatus = RepairStatus.EM_REPAIR_STATUS_UNPROCESSED;
                        // Same rule as ProcessZipFile's Ignore folder: no source line and no
                        // filter-key frame in the stack.
                        if (Result.FuncLine == string.Empty && Result.FuncName.IndexOf(AnalysisClass.m_strFilterKey, StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            eRepairStatus = RepairStatus.EM_REPAIR_STATUS_IGNORE;
                        }

                        // The stack is cut to 4000 characters before insertion; the length is
                        // taken after the newline conversion above.
                        if (Result.FuncName.Length > 4000)
                        {
                            Result.FuncName = Result.FuncName.Remove(4000);
                        }
                        m_SqlCli.Sql_ExecuteCmd(String.Format(@"INSERT INTO [{0}].[dbo].[CrashInfo]
                           ([HashCode]
                           ,[StackTrace]
                           ,[RepairStatus]
                           ,[RemindDate]
                           ,[RepairDate])
                           VALUES
                           ({1}
                           ,'{2}'
                           ,{3}
                           ,0
                           ,0)", AnalysisClass.m_strSqlDBName, HashCode_Last, SqlText(Result.FuncName), (int)eRepairStatus));

                    }

                    // CrashVersion records each hash once per ProductVersion and ProductName pair,
                    // with the source path read from the symbol folder.
                    strCondition = string.Format("WHERE [HashCode] = {0} AND [ProductVersion] = '{1}' AND [ProductName] = '{2}'", HashCode_Last, SqlText(m_arraySplitZipName[1]), SqlText(m_arraySplitZipName[2]));
                    if (DBExistCount("[CrashVersion]", strCondition) == 0)
                    {
                        if (Result.FuncLine.Length > 4000)
                        {
                            Result.FuncLine = Result.FuncLine.Remove(4000);
                        }
                        m_SqlCli.Sql_ExecuteCmd(String.Format(@"INSERT INTO [{0}].[dbo].[CrashVersion]
                            ([HashCode]
                            ,[ProductVersion]
                            ,[ProductName]
                            ,[FuncLine]
                            ,[SourcePath])
                            VALUES
                            ({1}
                            ,'{2}'
                            ,'{3}'
                            ,'{4}'
                            ,'{5}')", AnalysisClass.m_strSqlDBName, HashCode_Last, SqlText(m_arraySplitZipName[1]), SqlText(m_arraySplitZipName[2]), SqlText(Result.FuncLine), SqlText(slnPath)));
                    }
                    strCondition = "";

                    // Removes every extracted folder under Temp/Dump, including ones left by
                    // earlier zips.
                    Array.ForEach(Directory.GetDirectories(m_strDumpDir.Remove(m_strDumpDir.LastIndexOf(Path.DirectorySeparatorChar))), (delegate(string strDir) { Directory.Delete(strDir, true); }));

                    Console.WriteLine("Finish,Run Next\r\n");
                }

            }
            catch (Exception ex)
            {
                // An extraction failure is logged as FileStatus 1 and its zip deleted. A message
                // about a locked file leaves the zip alone so it can be picked up again.
                if (ex.Message.Contains("Extract Zip File Unsuccessfully") && !ex.Message.Contains("The process cannot access the file"))
                {
                    WriteCrashLog(0, 1, "");
                    m_ZipFile.Delete();
                }
                else if(!ex.Message.Contains("The process cannot access the file"))
                {
                    // Other errors keep a copy renamed after the message's first tab-separated
                    // part, with each invalid file-name character replaced by "_". For example,
                    // "Search Binary Error\t\t..." gives "Search Binary Error_<zip name>".
                    m_ZipFile.CopyTo(m_ZipFile.DirectoryName + Path.DirectorySeparatorChar + string.Join("_", ex.Message.Split('\t')[0].Split(Path.GetInvalidFileNameChars())) + "_" + m_ZipFile.Name, true);
                    m_ZipFile.Delete();
                }

                //异常捕获，记录日志,如果不包含zip名称，加上
                string strLog = "";
                // Messages wrapped by the helper methods already carry the zip name; others get it
                // added.
                if (!ex.Message.Contains(m_ZipFile.Name))
                {
                    strLog = string.Format("Error\t{0} Has A Problem : {1}!", m_ZipFile.ToString(), ex.Message);
                }
                else
                {
                    strLog = ex.Message;
                }

                Log.AddMessage(strLog);

                Console.WriteLine(strLog);
            }
            finally
            {
                // Covers paths where analysis ran but the zip was not yet moved or deleted, such
                // as an error after DumpAnalysis.
                if (File.Exists(m_ZipFile.FullName) && m_bIsAnalyzed)
                {
                    m_ZipFile.Delete();
                }
                // m_strDumpDir is still set here because the fields are nulled only after this
                // cleanup.
                Array.ForEach(Directory.GetDirectories(m_strDumpDir.Remove(m_strDumpDir.LastIndexOf(Path.DirectorySeparatorChar))), (delegate(string strDir) { Directory.Delete(strDir, true); }));
                Log.Flush();
                m_ZipFile = null;
                m_SqlCli = null;
                m_arraySplitZipName = null;
                m_iBeginVersion = 0;
                m_SourcePath = null;
                m_Country = null;
                m_strDumpDir = null;
                m_strDumpFile = null;
                m_iSave = 0;
                // The filter key is static, so it is reset to avoid carrying one zip's key into
                // the next.
                AnalysisClass.m_strFilterKey = string.Empty;
            }
        }

        /// <summary>
        /// 查找备份符号
        /// </summary>
        private string SearchBinaryBackup(bool bStartBackup = true)
        {
            string strVersion = "";
            string strClient = "";
            string strResult = "";
            string strLocalPath = AppDomain.CurrentDomain.BaseDirectory + "Temp" + Path.DirectorySeparatorChar + "Binary";

            // Cleared first so an early return leaves an empty key; with an empty key, IndexOf
            // always returns 0, so nothing is classed as Ignore.
            AnalysisClass.m_strFilterKey = "";

            Console.WriteLine("Search Binary Backup");

            try
            {
                if (m_arraySplitZipName[2].Length < 10)
                {
                    return "";
                }

                if (!Directory.Exists(strLocalPath))
                {
                    Directory.CreateDirectory(strLocalPath);
                }

                // "ra" zips look up field 2 under the "Client" folder with key "Client!"; other
                // zips look up field 1 under the folder named by field 0, which is also the key.
                if (m_arraySplitZipName[0].ToLower().Equals("ra"))
                {
                    strVersion = m_arraySplitZipName[2];
                    strClient = "Client";
                    AnalysisClass.m_strFilterKey = "Client!";
                }
                else
                {
                    strVersion = m_arraySplitZipName[1];
                    strClient = m_arraySplitZipName[0];
                    AnalysisClass.m_strFilterKey = m_arraySplitZipName[0];
                }

                //防止多次解压
                string[] strLocalVers = Directory.GetDirectories(strLocalPath);

                foreach (string strDir in strLocalVers)
                {
                    // This is a substring match on the full path, so the first folder whose path
                    // contains the version text wins.
                    if (strDir.Contains(strVersion))
                    {
                        return strDir;
                    }
                }

                strLocalVers = null;

                //查找已有symbols路径
                foreach (string strSourcePath in Directory.GetDirectories(AnalysisClass.m_strBinaryPath))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(strSourcePath);
                    if (dirInfo.Name.Equals(strClient))
                    {
                        foreach (FileInfo fileinf in dirInfo.GetFiles())
                        {
                            if (fileinf.Name.Contains(strVersion))
                            {
                                ZipFunc.Zip.UnZip(fileinf.FullName, strLocalPath);
                                // Assumes the archive unpacks into a folder named after the
                                // archive without its extension.
                                strResult = strLocalPath + Path.DirectorySeparatorChar + fileinf.Name.Remove(fileinf.Name.LastIndexOf("."));
                                strLocalVers = Directory.GetDirectories(strLocalPath);
                                // After sorting with DirCreationTimeCompare and reversing, entries
                                // from index 5 onward are deleted and the first five are kept;
                                // with 8 folders, indexes 7, 6 and 5 go.
                                Array.Sort(strLocalVers, new DirCreationTimeCompare());
                                Array.Reverse(strLocalVers);

                                for (int i = strLocalVers.Length - 1; i >= 5; i--)
                                {
                                    if (Directory.Exists(strLocalVers[i]))
                                    {
                                        Directory.Delete(strLocalVers[i], true);
                                    }
                                }

                                return strResult;
                            }
                        }
                    }
                }


                foreach (string SymbolsPath in AnalysisClass.m_arrayBinarySource)
                {
                    // The recursive call passes false, so this loop is skipped there and the
                    // recursion goes only one level deep.
                    if (bStartBackup && Directory.Exists(SymbolsPath))
                    {
                        Console.WriteLine("Search from {0}", SymbolsPath);

                        string strBackupPath = SearchBinary(SymbolsPath, strClient, strVersion);
                        if (strBackupPath != "")
                        {
                            string strBackupApp = AppDomain.CurrentDomain.BaseDirectory + "BackupApp.exe";
                            if (File.Exists(strBackupApp))
                            {
                                Process proc = new Process();
                                proc.StartInfo.FileName = strBackupApp;
                                proc.StartInfo.Arguments = strClient == "Client" ? strBackupPath + " 1" : strBackupPath; // 1: the client's backup is named by ProductName

                                Console.WriteLine("Backup Binary");
                                proc.Start();
                                proc.WaitForExit();
                                strLocalVers = null;
                                return SearchBinaryBackup(false); // BackupApp runs once; a backup it did not leave is no symbols
                            }
                            else
                            {
                                // Without BackupApp the matching source folder is used directly as
                                // the symbol path.
                                return strBackupPath;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The "Search Binary Error" prefix is what the catch in ProcessStart turns into
                // the saved copy's name.
                throw new Exception(string.Format("Search Binary Error\t\t{0}\t{1}!", m_ZipFile, ex.Message));
            }

            return "";
        }

        /// <summary>
        /// 查找Binary
        /// </summary>
        /// <param name="strDir">查找目录</param>
        /// <param name="strDirKey">文件夹关键字</param>
        /// <param name="strFileKey">文件关键字</param>
        /// <returns>返回文件夹</returns>
        private string SearchBinary(string strDir, string strDirKey, string strFileKey)
        {
            try
            {
                foreach (string strBinaryDir in Directory.GetDirectories(strDir))
                {
                    Console.WriteLine("Search Folder {0}", strBinaryDir);

                    string[] strFiles = Directory.GetFiles(strBinaryDir, "*.exe", SearchOption.AllDirectories);
                    foreach (string item in strFiles)
                    {
                        FileVersionInfo fver = FileVersionInfo.GetVersionInfo(item);

                        string strResult = "";
                        if (strDirKey == "Client")
                        {
                            strResult = fver.ProductName;
                        }
                        else
                        {
                            strResult = fver.ProductVersion;
                        }

                        if (strFileKey.Equals(strResult) && Path.GetFileNameWithoutExtension(item) == strDirKey)
                        {
                            FileInfo fileinf = new FileInfo(item);
                            return fileinf.Directory.FullName;
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }

            return "";
        }

        /// <summary>
        /// Files the zip under
        /// strPath/__Results/&lt;field1&gt;_&lt;field2&gt;/[Ignore/]&lt;hash&gt;, keeping at most
        /// three zips per bucket. Once a bucket holds three, later zips go under
        /// __Results/_Temporariness/&lt;today&gt;/&lt;field1&gt;_&lt;field2&gt;/&lt;hash&gt;. It
        /// returns the folder actually used, which CrashLog stores as SavePath.
        /// </summary>
        private string ProcessZipFile(FileInfo ZipFile, StructDumpResult Result, int HashCode_Last, string strPath)
        {
            string strResultPath = "";
            if (Result.FuncLine == string.Empty && Result.FuncName.IndexOf(AnalysisClass.m_strFilterKey, StringComparison.OrdinalIgnoreCase) < 0)
            {
                // Backslashes in the template are swapped for the platform separator so the same
                // pattern works on any OS.
                strResultPath = string.Format(@"{0}\__Results\{1}_{2}\Ignore\{3}".Replace('\\', Path.DirectorySeparatorChar), strPath, m_arraySplitZipName[1], m_arraySplitZipName[2], HashCode_Last);
            }
            else
            {
                strResultPath = string.Format(@"{0}\__Results\{1}_{2}\{3}".Replace('\\', Path.DirectorySeparatorChar), strPath, m_arraySplitZipName[1], m_arraySplitZipName[2], HashCode_Last);
            }

            string strStoreDumpPath = strResultPath + Path.DirectorySeparatorChar + ZipFile.Name;

            Console.WriteLine("Process File Name : {0}", ZipFile.Name);

            try
            {
                if (!Directory.Exists(strResultPath))
                {
                    Directory.CreateDirectory(strResultPath);
                    ZipFile.CopyTo(strStoreDumpPath, true);
                    ZipFile.Delete();
                    m_iSave = 1;
                }
                else
                {
                    string[] strZipFiles = Directory.GetFiles(strResultPath, "*.zip");
                    // For example, with two zips already stored the third is added here; with
                    // three, it overflows to the dated temporary tree.
                    if (strZipFiles.Length < 3)
                    {
                        ZipFile.CopyTo(strStoreDumpPath, true);
                        ZipFile.Delete();
                        m_iSave = 1;
                    }
                    else
                    {
                        strResultPath = string.Format(@"{0}\__Results\_Temporariness\{1}\{2}_{3}\{4}".Replace('\\', Path.DirectorySeparatorChar), strPath, DateTime.Now.ToString("yyyy-MM-dd"), m_arraySplitZipName[1], m_arraySplitZipName[2], HashCode_Last);
                        strStoreDumpPath = strResultPath + Path.DirectorySeparatorChar + ZipFile.Name;

                        if (!Directory.Exists(strResultPath))
                        {
                            Directory.CreateDirectory(strResultPath);
                        }
                        ZipFile.CopyTo(strStoreDumpPath, true);
                        ZipFile.Delete();
                        m_iSave = 1;
                    }
                }

                string strResultPath_Log = strResultPath + Path.DirectorySeparatorChar + "Analysis Result.txt";
                // Written only when absent, so a bucket's text reflects its first zip.
                if (!File.Exists(strResultPath_Log))
                {
                    using (FileStream fileStr = new FileStream(strResultPath_Log, FileMode.Create))
                    {
                        StreamWriter sw = new StreamWriter(fileStr);
                        string strWrite = string.Format("Stack Trace:\r\n{0}\r\nFuncLine:\r\n{1}", Result.FuncName, Result.FuncLine);
                        sw.Write(strWrite);
                        sw.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Process Zip Error\t\t{0}\t{1}!", m_ZipFile, ex.Message));
            }

            return strResultPath;
        }

        /// <summary>
        /// Returns the full text of "Source Path.txt" from the symbol folder, or "" when the file
        /// is missing; CrashVersion stores it as SourcePath.
        /// </summary>
        private string GetSlnPath(string SymbolsPath)
        {
            string strResultPath = "";
            try
            {
                string strSlnPath = SymbolsPath + Path.DirectorySeparatorChar + "Source Path.txt";
                if (File.Exists(strSlnPath))
                {
                    FileStream FileStr = new FileStream(strSlnPath, FileMode.Open);
                    StreamReader sr = new StreamReader(FileStr);
                    strResultPath = sr.ReadToEnd();
                    sr.Close();
                    FileStr.Close();
                }
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Get Sln Path Error\t\t{0}\t{1}!", m_ZipFile, ex.Message));
            }

            return strResultPath;
        }

        /// <summary>
        /// strCondition is appended verbatim after FROM and may be empty; the result is the
        /// COUNT(*) from the first row of the first table.
        /// </summary>
        private int DBExistCount(string strTableName, string strCondition)
        {
            DataSet dst = m_SqlCli.Sql_SelectCmd(string.Format(@"SELECT COUNT(*)
                                    FROM {0}.[dbo].{1}
                                    {2}", AnalysisClass.m_strSqlDBName, strTableName, strCondition));
            DataRow dr = dst.Tables[0].Rows[0];
            return (int)dr[0];
        }

        /// <summary>
        /// Doubles single quotes so values fit inside the '...' literals of the built SQL; null is
        /// returned as null, which String.Format renders as empty.
        /// </summary>
        private static string SqlText(string strValue)
        {
            return strValue == null ? strValue : strValue.Replace("'", "''");
        }

        /// <summary>
        /// iZipStatus is 0 for an analyzed zip, 1 for an extraction failure and 2 for no result, as
        /// passed by ProcessStart. Any failure here deletes the zip before rethrowing, so a zip
        /// whose log row fails is not kept.
        /// </summary>
        private void WriteCrashLog(int iHashCode_Last, int iZipStatus, string strSavePath)
        {
            try
            {
                // Field 4 up to its last dot must be a yyMMddHHmmss timestamp; a field with no dot
                // makes Remove(-1) throw into the catch below.
                string strTmp = m_arraySplitZipName[4].Remove(m_arraySplitZipName[4].LastIndexOf("."));
                string[] formats = { "yyMMddHHmmss" };

                DateTime FileProTime = DateTime.ParseExact(strTmp, formats, null, System.Globalization.DateTimeStyles.AllowWhiteSpaces);

                string strClientOrServer = "";
                if (m_arraySplitZipName[0].ToLower().Equals("ra"))
                {
                    strClientOrServer = "Client";
                }
                else
                {
                    strClientOrServer = m_arraySplitZipName[0];
                }

                m_SqlCli.Sql_ExecuteCmd(String.Format(@"INSERT INTO [{0}].[dbo].[CrashLog]
                    ([FileName]
                    ,[HashCode]
                    ,[Country]
                    ,[Type]
                    ,[ProductVersion]
                    ,[ProductName]
                    ,[MacAddress]
                    ,[SavePath]
                    ,[IsSave]
                    ,[ProducesTime]
                    ,[AnalysisTime]
                    ,[FileStatus])
                    VALUES
                    ('{1}'
                    ,{2}
                    ,'{3}'
                    ,'{4}'
                    ,'{5}'
                    ,'{6}'
                    ,'{7}'
                    ,'{8}'
                    ,{9}
                    ,'{10}'
                    ,'{11}'
                    ,{12})", AnalysisClass.m_strSqlDBName, SqlText(m_ZipFile.Name), iHashCode_Last, SqlText(m_Country),
                    SqlText(strClientOrServer), SqlText(m_arraySplitZipName[1]), SqlText(m_arraySplitZipName[2]),
                    SqlText(m_arraySplitZipName[3]), SqlText(strSavePath), m_iSave, FileProTime.ToString("yyyy/MM/dd HH:mm:ss"),
                    DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"), iZipStatus));
            }
            catch (Exception ex)
            {
                if (File.Exists(m_ZipFile.FullName))
                {
                    m_ZipFile.Delete();
                }

                throw ex;
            }
        }
    }
}
