using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace AutoDumpAnalysis
{
    struct StructDumpResult
    {
        public string FuncName; // each frame's call site (module!function+offset), '\n' between
        public string FuncLine; // the "[file @ line]" of each frame that has one, '\n' between
    }

    enum RepairStatus
    {
        EM_REPAIR_STATUS_UNPROCESSED = 0,
        EM_REPAIR_STATUS_IGNORE = 1
    }

    /// <summary>
    /// Has the console debugger (cdb.exe beside the program) print the exception's call stack of
    /// a dump, and reads the frames from its output.
    /// </summary>
    class DumpAnalysis
    {
        // A "k" frame: child frame and return addresses, the call site, then the source if known.
        private static readonly Regex m_regFrame = new Regex(@"^\s*[0-9a-fA-F`]+\s+[0-9a-fA-F`]+\s+(\S+)(?:\s+(\[.+ @ \d+\]))?\s*$");

        private string m_strDumpFile;
        private string m_strSymbolPath;

        public DumpAnalysis(string strDumpFile, string strSymbolPath)
        {
            m_strDumpFile = strDumpFile;
            m_strSymbolPath = strSymbolPath;
        }

        public StructDumpResult DumpAnalysisFunc()
        {
            Process proc = new Process();
            proc.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "cdb.exe";
            proc.StartInfo.Arguments = string.Format("-z \"{0}\" -y \"{1}\" -i \"{1}\" -lines -c \".ecxr;k;q\"", m_strDumpFile, m_strSymbolPath);
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.Start();
            string strOutput = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();

            StringBuilder sbFuncName = new StringBuilder();
            StringBuilder sbFuncLine = new StringBuilder();
            foreach (string strLine in strOutput.Split('\n'))
            {
                Match match = m_regFrame.Match(strLine);
                if (!match.Success)
                    continue;
                sbFuncName.Append(sbFuncName.Length > 0 ? "\n" : "").Append(match.Groups[1].Value);
                if (match.Groups[2].Success)
                    sbFuncLine.Append(sbFuncLine.Length > 0 ? "\n" : "").Append(match.Groups[2].Value);
            }

            StructDumpResult Result = new StructDumpResult();
            Result.FuncName = sbFuncName.ToString();
            Result.FuncLine = sbFuncLine.ToString();
            return Result;
        }
    }
}
