// Stand-in for the Windows console debugger, cdb.exe, which can't run here. A stand-in dump is a
// text file holding the exception's call stack, one frame a line: the call site
// (module!function+offset), then the source in brackets where there is one ("[file @ line]").
// Started with -z <dump>, it prints that stack laid out as the debugger's "k" command prints it;
// the other arguments (symbol and image path, commands) are taken and not used.
using System;
using System.IO;

namespace cdb
{
    class Program
    {
        static int Main(string[] args)
        {
            int iDump = Array.IndexOf(args, "-z");
            if (iDump < 0 || iDump + 1 >= args.Length)
            {
                Console.WriteLine("usage: cdb -z <dump file> [-y <symbol path>] [-i <image path>] [-lines] [-c <commands>]");
                return 1;
            }

            string[] arrayFrames = File.ReadAllLines(args[iDump + 1]);
            Console.WriteLine("0:000> .ecxr");
            Console.WriteLine("0:000> k");
            Console.WriteLine("ChildEBP RetAddr  ");
            uint uChildEbp = 0x0012f000;
            foreach (string strFrame in arrayFrames)
            {
                if (strFrame.Trim() == "")
                    continue;
                Console.WriteLine("{0:x8} {1:x8} {2}", uChildEbp, 0x00401000 + uChildEbp % 0x1000, strFrame.Trim());
                uChildEbp += 0x34;
            }
            Console.WriteLine("0:000> q");
            Console.WriteLine("quit:");
            return 0;
        }
    }
}
