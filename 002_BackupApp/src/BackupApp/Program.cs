using System;
using System.Collections.Generic;
using System.IO;
using ZipFunc;

namespace BackupApp
{
    class Program
    {
        private static string m_BackupPath;

        static void Main(string[] args)
        {
            // args[0] is the build output folder and is required; with no arguments this line
            // throws before anything else runs.
            DirectoryInfo DirInfo = new DirectoryInfo(args[0]);
            IniFunc.Ini ini = new IniFunc.Ini(AppDomain.CurrentDomain.BaseDirectory + "BackupApp.ini");
            bool bCheckVer = false;
            // Any positive second argument names the folder by ProductName instead of
            // ProductVersion; a non-numeric value throws here.
            if (args.Length > 1 && int.Parse(args[1]) > 0)
                bCheckVer = true;
            m_BackupPath = ini.Read("BOOT", "BackupPath", "");
            if (m_BackupPath == "")
            {
                Console.WriteLine("No Backup Path!");
                return;
            }
            // Strips one trailing separator so the separator joins below do not produce a doubled
            // separator.
            if (m_BackupPath.LastIndexOf(Path.DirectorySeparatorChar) == m_BackupPath.Length - 1)
            {
                m_BackupPath = m_BackupPath.Remove(m_BackupPath.Length - 1);
            }
            if (!DirInfo.Exists)
                return;

            foreach (FileInfo fileInfo in DirInfo.GetFiles("*.exe"))
            {
                try
                {
                    // Only executables whose full path contains "<separator>Release" are backed up,
                    // so Debug output in the same folder is skipped.
                    if (!fileInfo.FullName.Contains(Path.DirectorySeparatorChar + "Release"))
                        continue;

                    System.Diagnostics.FileVersionInfo fileVerInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(fileInfo.FullName);
                    string strProdVer = fileVerInfo.ProductVersion;
                    string strProdName = fileVerInfo.ProductName;

                    string backupDir = "";
                    if(bCheckVer)
                        backupDir = m_BackupPath + Path.DirectorySeparatorChar + fileInfo.Name.Replace(".exe", "") + Path.DirectorySeparatorChar + strProdName;
                    else
                        backupDir = m_BackupPath + Path.DirectorySeparatorChar + fileInfo.Name.Replace(".exe", "") + Path.DirectorySeparatorChar + strProdVer;

                    string strDestPath;
                    // A zip for this name and version whose folder is gone (ZipDir deletes it only after
                    // the zip is closed) means it was already backed up; it is skipped rather than
                    // overwritten. A folder left by a failed run is backed up again.
                    if (File.Exists(backupDir + ".zip") && !Directory.Exists(backupDir))
                        continue;

                    Directory.CreateDirectory(backupDir);

                    strDestPath = backupDir + Path.DirectorySeparatorChar + fileInfo.Name;
                    fileInfo.CopyTo(strDestPath, true);

                    // Replace acts on every ".exe" in the path, not just the extension, so a
                    // folder name holding ".exe" changes too.
                    string srcPDB = fileInfo.FullName.Replace(".exe", ".pdb");
                    if(File.Exists(srcPDB))
                        File.Copy(srcPDB, strDestPath.Replace(".exe", ".pdb"), true);
                    // Walks upward from the output folder to the first parent holding a .sln file,
                    // so the backup records which solution built it.
                    DirectoryInfo slnDir = FindSlnDir(DirInfo);
                    FileStream fs = new FileStream(backupDir + Path.DirectorySeparatorChar + "Source Path.txt", FileMode.Create);
                    StreamWriter sw = new StreamWriter(fs);
                    sw.Write(slnDir.FullName);
                    sw.Close();

                    // Archieve File
                    Zip.ZipDir(backupDir, 5, true);
                }
                catch (System.Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            return;
        }

        /// <summary>
        /// Starts at the parent, never Dir itself; if no ancestor has a .sln, Parent eventually
        /// becomes null and this throws.
        /// </summary>
        static DirectoryInfo FindSlnDir(DirectoryInfo Dir)
        {
            DirectoryInfo parent = Dir.Parent;
            foreach (FileInfo file in parent.GetFiles())
            {
                // Contains rather than equality, so any extension containing "sln" also counts.
                if (file.Extension.Contains("sln"))
                    return parent;
            }
            return FindSlnDir(parent);
        }
    }
}
