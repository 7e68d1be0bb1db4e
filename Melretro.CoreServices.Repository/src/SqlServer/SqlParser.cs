/*
 * Splits a T-SQL script into batches, one StringBuilder each, dropping the separator lines. The
 * input is taken one line at a time together with its trailing line breaks, so the batches keep
 * the original line endings. ConsumeLeadingWhiteSpaceAndComments strips leading blanks and block
 * comments before the separator test.
 */
using System;
using System.Text;
using System.Collections.Generic;

using TracerX;

namespace Melretro.CoreServices.Repository.SqlServer
{
    // Splits T-SQL scripts into batches at lines holding the batch separator.
    static class SqlParser
    {
        /// <summary>
        /// Parses a unicode string into multiple SQL statements
        /// </summary>
        /// <param name="sql">SQL string containing T-SQL statements</param>
        /// <param name="batchSeparator">keyword on its own line that separates the batches</param>
        /// <returns>Array of SQL statements</returns>
        public static List<StringBuilder> Parse(string sql, string batchSeparator)
        {
            // True while the next kept line must open a new batch, so leading or repeated
            // separators never create empty batches; empty input returns an empty list.
            bool first = true;
            char[] separators = new char[] { '\r', '\n' };
            
            string candidate = "";
            List<StringBuilder> statements = new List<StringBuilder>();
            while (sql != "")
            {
                int index = sql.IndexOfAny(separators);
                if (index != -1)
                {
                    // Extends the cut past every consecutive \r and \n, so blank lines travel with
                    // the preceding line.
                    for (; index + 1 <= sql.Length; index++)
                    {
                        if (sql[index] != '\r' && sql[index] != '\n')
                        {
                            break;
                        }
                    }

                    candidate = sql.Substring(0, index);
                    sql = sql.Substring(index); 
                }
                else
                {
                    candidate = sql;
                    sql = "";
                }

                bool is_batch_separator = false;
                string test = ConsumeLeadingWhiteSpaceAndComments(candidate);
                // The line is upper-cased but batchSeparator is not, so a lower-case "go" matches
                // only when the separator is passed in upper case, as "GO".
                if (test.ToUpper().StartsWith(batchSeparator))
                {
                    is_batch_separator = true;
                    // Removes two characters, the length of "GO", and then checks what follows:
                    // "GO" or "GO -- note" stays a separator, while "GOTO x" leaves "TO x", longer
                    // than 2, and is kept as SQL.
                    test = test.Substring(2);
                    test = ConsumeLeadingWhiteSpaceAndComments(test);
                    if (test.Length > 2 && !test.StartsWith("--") && !test.StartsWith("\r\n"))
                    {
                        is_batch_separator = false;
                    }
                }

                if (is_batch_separator)
                {
                    first = true;
                }
                else
                {
                    // Separator lines are never appended; the next kept line starts a new batch.
                    if (first)
                    {
                        statements.Add(new StringBuilder(1024));
                        first = false;
                    }

                    statements[statements.Count - 1].Append(candidate);
                }
            }

            return statements;
        }

        /// <summary>
        /// Removes leading white space and leading block comments.
        /// </summary>
        private static string ConsumeLeadingWhiteSpaceAndComments(string inString)
        {
            string outstring = inString;
            outstring = outstring.Replace('\t', ' ');

            bool castembargo = true;
            while (castembargo)
            {
                castembargo = false;

                outstring = outstring.Trim();
                if (outstring.Length >= 2 && outstring.StartsWith("/*"))
                {
                    int i = outstring.IndexOf("*/");
                    if (i == -1)
                    {
                        // not found
                        outstring = "";
                    }
                    else
                    {
                        outstring = outstring.Substring(i + 2);
                        castembargo = true;
                    }
                }
            }

            return outstring;
        }
    }
}
