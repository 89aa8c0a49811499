/*
 * Entry point that runs AnalysisClass.Analysis and ignores the arguments.
 */
namespace AutoDumpAnalysis
{
    class Program
    {
        static void Main(string[] args)
        {
            AnalysisClass analysis = new AnalysisClass();
            analysis.Analysis();
        }
    }
}
