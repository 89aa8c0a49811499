using System;
using System.IO;
using ICSharpCode.SharpZipLib;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace ZipFunc
{
    class Zip
    {
        /// <summary>
        /// file compression
        /// </summary>
        /// <param name="FilePath">source file path</param>
        /// <param name="OutPath">out archieve file path</param>
        /// <param name="zLevel">compression level</param>
        /// <returns></returns>
        public static bool ZipFile(string FilePath, string OutPath, int zLevel)
        {
            byte[] _data = new byte[4096]; // 4k 씩 loop

            // The source is opened first, so a missing source leaves no zip; the output is created
            // next, so a failure further on leaves a partial zip behind.
            FileStream fs = File.OpenRead(FilePath);
            ZipOutputStream s = new ZipOutputStream(File.Create(OutPath));

            try
            {
                s.SetLevel(zLevel); // 0 - store only to 9 - means best compression

                FileInfo fileInfo = new FileInfo(FilePath);
                // 컨탠츠를 설정합니다
                ZipEntry entry = new ZipEntry(fileInfo.Name);
                // Setting Size up front lets the entry header record the length before the data is
                // written.
                entry.Size = fileInfo.Length;

                s.PutNextEntry(entry);

                // Copies through the 4 KB buffer; on an exception false is returned with both
                // streams left open.
                StreamUtils.Copy(fs, s, _data);
            }
            catch { return false; }

            // Finish writes the central directory; an archive missing it cannot be read as a zip.
            s.Finish();
            s.Close();
            fs.Close();
            return true;
        }

        /// <summary>
        /// Directory compression
        /// </summary>
        /// <param name="DirPath">source directory path</param>
        /// <param name="zLevel">compression level</param>
        /// <returns>compression result</returns>
        public static bool ZipDir(string DirPath, int zLevel)
        {
            byte[] _data = new byte[4096]; // 4k 씩 loop

            // The archive sits beside the folder, e.g. "D:\bk\App\1.0" becomes
            // "D:\bk\App\1.0.zip".
            string OutPath = DirPath + ".zip";
            DirectoryInfo dirInfo = new DirectoryInfo(DirPath);
            // Checked before the zip file is created, so a missing folder leaves no file behind.
            if (dirInfo.Exists == false)
            {
                return false;
            }
            ZipOutputStream s = new ZipOutputStream(File.Create(OutPath));
            // Only top-level files are included; subfolders are not archived.
            foreach (FileInfo fileInfo in dirInfo.GetFiles())
            {
                FileStream fs = fileInfo.OpenRead();
                try
                {
                    Console.WriteLine(string.Format("Processing File : {0}", fileInfo.Name));
                    s.SetLevel(zLevel); // 0 - store only to 9 - means best compression

                    // 컨탠츠를 설정합니다
                    ZipEntry entry = new ZipEntry(dirInfo.Name + "\\" + fileInfo.Name);
                    entry.Size = fileInfo.Length;

                    s.PutNextEntry(entry);

                    StreamUtils.Copy(fs, s, _data);
                }
                catch { return false; }
                fs.Close();
            }

            s.Finish();
            s.Close();

            return true;
        }
        /// <summary>
        /// Same as ZipDir(DirPath, zLevel), but can also delete the source folder once the archive
        /// is closed.
        /// </summary>
        public static bool ZipDir(string DirPath, int zLevel, bool bDeleteDir)
        {
            byte[] _data = new byte[4096]; // 4k 씩 loop

            string OutPath = DirPath + ".zip";
            DirectoryInfo dirInfo = new DirectoryInfo(DirPath);
            if (dirInfo.Exists == false)
            {
                return false;
            }
            ZipOutputStream s = new ZipOutputStream(File.Create(OutPath));
            foreach (FileInfo fileInfo in dirInfo.GetFiles())
            {
                FileStream fs = fileInfo.OpenRead();
                try
                {
                    Console.WriteLine(string.Format("Processing File : {0}", fileInfo.Name));
                    s.SetLevel(zLevel); // 0 - store only to 9 - means best compression

                    // 컨탠츠를 설정합니다
                    ZipEntry entry = new ZipEntry(dirInfo.Name + "\\" + fileInfo.Name);
                    entry.Size = fileInfo.Length;

                    s.PutNextEntry(entry);

                    StreamUtils.Copy(fs, s, _data);
                }
                catch { return false; }
                fs.Close();
            }

            s.Finish();
            s.Close();
            // The delete happens only after Finish and Close, so the folder is kept whenever any
            // file failed to archive.
            if (bDeleteDir)
                Directory.Delete(DirPath, true);

            return true;
        }

        /// <summary>
        /// file decompression
        /// </summary>
        /// <param name="SourcePath">source archieve path</param>
        /// <returns>decompression result</returns>
        public static bool UnZip(string SourcePath)
        {
            // Extracts next to the archive, a bare file name included.
            string DestDir = Path.GetDirectoryName(Path.GetFullPath(SourcePath));

            FastZip unzip = new FastZip();
            try
            {
                // An empty filter string extracts every entry.
                unzip.ExtractZip(SourcePath, DestDir, "");
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// file decompression
        /// </summary>
        /// <param name="SourcePath">source archieve path</param>
        /// <param name="DestDir">destination directory for extraction</param>
        /// <returns>decompression result</returns>
        public static bool UnZip(string SourcePath, string DestDir)
        {
            FastZip unzip = new FastZip();
            try
            {
                unzip.ExtractZip(SourcePath, DestDir, "");
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Sub File decompression
        /// </summary>
        /// <param name="SourcePath">source archieve path</param>
        /// <param name="DestDir">destination directory for extraction</param>
        /// <param name="IsOverwrite">file overwrite flag</param>
        /// <returns>decompression result</returns>
        public static bool UnZipSubFile(string SourcePath, string DestDir, bool IsOverwrite)
        {
            if (!File.Exists(SourcePath))
                return false;

            ZipInputStream s = new ZipInputStream(File.OpenRead(SourcePath));
            FileStream streamWriter = null;
            try
            {
                ZipEntry theEntry;

                while ((theEntry = s.GetNextEntry()) != null)
                {

                    if (!Directory.Exists(DestDir))
                    {
                        Directory.CreateDirectory(DestDir);
                    }

                    // Only the file name part is used, so entries from nested folders all land
                    // directly in DestDir and can collide.
                    string entryFileName = Path.GetFileName(theEntry.Name);

                    string fileName = DestDir + Path.DirectorySeparatorChar + entryFileName;

                    // With overwrite off, existing files are skipped and their entry data is left
                    // unread; GetNextEntry moves past it.
                    if (File.Exists(fileName) && !IsOverwrite)
                    {
                        continue;
                    }


                    // Entries for directories have an empty file name and create no file.
                    if (entryFileName != String.Empty)
                    {
                        streamWriter = File.Create(fileName);

                        int size = 2048;
                        byte[] data = new byte[size];
                        while (true)
                        {
                            // Read returns 0 at the end of the current entry, not the end of the
                            // archive, so each loop copies exactly one entry.
                            size = s.Read(data, 0, data.Length);
                            if (size > 0)
                            {
                                streamWriter.Write(data, 0, size);
                            }
                            else
                            {
                                break;
                            }
                        }

                        streamWriter.Close();
                    }
                }
                s.Close();
            }
            catch { if (streamWriter != null) streamWriter.Close(); s.Close(); return false; }
            return true;
        }
    }
}
