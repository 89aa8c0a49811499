using System;
using System.Text;
using System.Runtime.InteropServices; // DLL Import 에 필요함.

namespace IniFunc
{
    /// <summary>
    /// Thin wrapper over the Win32 profile API; every instance shares one static path, so the last
    /// constructed Ini decides which file all instances read and write.
    /// </summary>
    class Ini
    {
        // String형 Value를 iniPath에 Section 파일을 Key이름으로 쓴다.
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern long WritePrivateProfileString(string section, string key, string val, String filePath);

        // String형 Value를 iniPath에 Section 파일에서 Key이름으로 찾은 Data값을 읽어온다.
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern int GetPrivateProfileInt(string lpApplicationName,
                string lpKeyName, int nDefault, string lpFileName);


        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern int GetPrivateProfileSectionNames(IntPtr lpszReturnBuffer, int nSize, string filePath);

        public static string strFilePath = "";

        public Ini(string strPath)
        {
            // A path starting with ".\" is resolved against the process's current directory, not
            // the executable's folder; "Substring(1)" keeps the leading backslash so the join
            // needs no separator, e.g. "C:\work" + "\a.ini".
            if (strPath.StartsWith(@".\"))
            {
                strPath = strPath.Substring(1);
                strFilePath = System.Environment.CurrentDirectory + strPath;
            }
            else
            {
                strFilePath = strPath;                
            }
        }
        public int GetAllSectionNames(out string[] sections)
        {
            // 32767 is also the size passed to the API, so longer name lists come back truncated.
            int MAX_BUFFER = 32767;

            //Allocate a buffer of 32767 bytes
            // Note that the maximum
            // for a section is 32767 bytes. 
            IntPtr pReturnedString = System.Runtime.InteropServices.
                  Marshal.AllocCoTaskMem(MAX_BUFFER);

            //Get the INI sets into the buffer
            int bytesReturned = GetPrivateProfileSectionNames(pReturnedString,
                                                            MAX_BUFFER, strFilePath);
            //Is the file there?
            if (bytesReturned == 0)
            {
                // Zero bytes means either a missing file or a file with no sections; both report
                // -1 and null.
                System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pReturnedString);
                sections = null;
                return -1;
            }

            //Convert the buffer value to a string
            string local = Marshal.PtrToStringAnsi(pReturnedString,
                                                        bytesReturned);

            //Free the buffer
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(pReturnedString);

            //The sections are terminated by a Chr$(0)
            local = local.Substring(0, local.Length - 1);
            // The buffer holds names separated by NUL with a final NUL; dropping the last char
            // avoids an empty trailing entry, e.g. "A\0B\0" becomes {"A","B"}.
            sections = local.Split(new Char[] { (char)0 });
            return 0;
        }
        //INI파일에서 Key이름으로 Data를 찾아서 읽어온다.
        public String Read(String Section, String Key, String strDef)
        {
            // Values longer than 254 characters are cut off, since the API needs room for the
            // terminator.
            StringBuilder temp = new StringBuilder(255);

            // Section명과 Key명으로 찾은 Data값을 temp에 읽어온다.
            GetPrivateProfileString(Section, Key, strDef, temp, 255, strFilePath);
            // When the key or file is missing, strDef comes back instead, so callers cannot tell a
            // missing key from one set to the default.
            return temp.ToString();
        }

        /// <summary>
        /// Non-numeric text yields its leading digits or 0, not iDef; iDef only applies when the
        /// key is absent.
        /// </summary>
        public int ReadInt(String Section, String Key, int iDef)
        {
            return GetPrivateProfileInt(Section, Key, iDef, strFilePath);
        }
        // INI파일에 Key이름으로 Value값을 Write한다.
        public void Write(String Section, String Key, String Value)
        {
            // Value값을 Key이름으로 INI파일에 Write~~
            WritePrivateProfileString(Section, Key, Value, strFilePath);
        }
    }
}
