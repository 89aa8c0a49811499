/*
 * Runs one grouped query for per-country archive counts by FileStatus, then prints a timestamped
 * header and one totals line for each configured country.
 */
using System;
using System.Data;
using AutoDumpAnalysis;

namespace ctSBIntegratedControl
{
    /// <summary>
    /// Crash statistics of each configured country, printed at the top of every round.
    /// </summary>
    class AnalyzeResult
    {
        /// <summary>
        /// The database name comes from AnalysisClass.m_strSqlDBName, so that field must be set
        /// first; rows are matched to countries in memory.
        /// </summary>
        public void Analyze(SqlClient sqlclient, string[] arrayCountry)
        {
            // FileStatus: 0 analysed, 1 zip error, 2 no result.
            DataSet dst = sqlclient.Sql_SelectCmd(string.Format(@"SELECT [Country], COUNT(*),
                                    SUM(CASE WHEN [FileStatus] = 0 THEN 1 ELSE 0 END),
                                    SUM(CASE WHEN [FileStatus] = 1 THEN 1 ELSE 0 END),
                                    SUM(CASE WHEN [FileStatus] = 2 THEN 1 ELSE 0 END)
                                    FROM {0}.[dbo].[CrashLog]
                                    GROUP BY [Country]", AnalysisClass.m_strSqlDBName));

            Console.WriteLine("{0} Statistics", DateTime.Now.ToString("HH:mm:ss"));
            foreach (string strCountry in arrayCountry)
            {
                // Holds the archive total and the three status sums in the query's column order; a
                // country with no row prints all zeros.
                int[] arrayCount = new int[4];
                foreach (DataRow dr in dst.Tables[0].Rows)
                {
                    // Case is ignored, so a row stored as kr counts for KR; a NULL Country cell
                    // becomes null here and never matches.
                    if (strCountry.Equals(dr[0] as string, StringComparison.OrdinalIgnoreCase))
                    {
                        for (int i = 0; i < arrayCount.Length; i++)
                            arrayCount[i] = Convert.ToInt32(dr[i + 1]);
                    }
                }
                Console.WriteLine("{0} : {1} Archives, {2} Analysed, {3} Zip Error, {4} No Result",
                    strCountry, arrayCount[0], arrayCount[1], arrayCount[2], arrayCount[3]);
            }
        }
    }
}
