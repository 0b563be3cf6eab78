using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlSage.Data
{
    /// <summary>
    /// Re-renders a T-SQL script through Microsoft ScriptDom's script generator (Sql180),
    /// preserving comments and producing un-ambiguous, consistently cased, indented output.
    /// Batches are separated by GO lines (which ScriptDom does not emit itself).
    /// </summary>
    public sealed class SqlFormatter
    {
        /// <summary>
        /// Same pattern as the classifier's, so both split a script at the same GO lines.
        /// </summary>
        private static readonly Regex GoSeparator = new Regex(
            @"^[\t ]*GO[\t ]*(?<count>\d+)?[\t ]*(?:--.*)?\r?$",
            RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private readonly SqlScriptGeneratorOptions _options;

        public SqlFormatter(SqlScriptGeneratorOptions options = null)
        {
            _options = options ?? DefaultOptions();
        }

        public static SqlScriptGeneratorOptions DefaultOptions() => new SqlScriptGeneratorOptions
        {
            KeywordCasing = KeywordCasing.Uppercase,
            IncludeSemicolons = true,
            IndentationSize = 4,
            AlignColumnDefinitionFields = true,
            PreserveComments = true,
            NumNewlinesAfterStatement = 1,
            NewLineBeforeFromClause = true,
            NewLineBeforeWhereClause = true,
            NewLineBeforeGroupByClause = true,
            NewLineBeforeHavingClause = true,
            NewLineBeforeOrderByClause = true,
            NewLineBeforeJoinClause = true,
            NewLineBeforeOffsetClause = true,
        };

        /// <summary>
        /// Formats the script. Sets ok to true and returns the formatted text on success; on any
        /// parse error sets ok to false and returns the ORIGINAL text (a formatter must never break working SQL).
        /// </summary>
        public string Format(string sql, out bool ok)
        {
            // ok starts false so only the success paths below report true.
            ok = false;
            if (string.IsNullOrWhiteSpace(sql))
            {
                // Blank input is returned unchanged and counts as success.
                ok = true;
                return sql;
            }

            try
            {
                var outputs = new List<string>();
                MatchCollection separators = GoSeparator.Matches(sql);
                int next = 0;
                string count = string.Empty; // " n" of a "GO n" after the last formatted batch: it runs n times
                foreach (string batch in SplitOnGo(sql, separators))
                {
                    // Separators are consumed in step with batches: batch i is followed by match
                    // i, and the last batch by none. This is read before the blank-batch skip so
                    // the index stays aligned.
                    string after = next < separators.Count ? separators[next++].Groups["count"].Value : string.Empty;
                    if (string.IsNullOrWhiteSpace(batch)) continue;
                    // One unparseable batch makes the whole original text come back unformatted.
                    if (!TryFormatBatch(batch, out string formatted)) return sql;
                    if (string.IsNullOrEmpty(formatted)) continue;
                    // GO goes before every output batch but the first, carrying the count of the
                    // batch before it. "A\nGO 3\nB" becomes "A'\nGO 3\nB'".
                    outputs.Add((outputs.Count > 0 ? "GO" + count + Environment.NewLine : string.Empty) + formatted);
                    count = after.Length > 0 ? " " + after : string.Empty;
                }

                // If every batch formats to nothing, e.g. only comments, the original text is
                // returned.
                if (outputs.Count == 0) { ok = true; return sql; }
                ok = true;
                // A trailing plain GO is dropped. A trailing "GO n" is written back so its repeat
                // count survives.
                return string.Join(Environment.NewLine, outputs) + (count.Length > 0 ? Environment.NewLine + "GO" + count : string.Empty);
            }
            catch
            {
                // Any exception from ScriptDom also gives back the original text.
                ok = false;
                return sql;
            }
        }

        /// <summary>
        /// Formats a single GO-free batch through ScriptDom. Returns false when the batch
        /// does not parse cleanly.
        /// </summary>
        private bool TryFormatBatch(string batch, out string formatted)
        {
            formatted = null;
            var parser = new TSql180Parser(initialQuotedIdentifiers: true);
            using (var reader = new StringReader(batch))
            {
                TSqlFragment fragment = parser.Parse(reader, out IList<ParseError> errors);
                if (errors != null && errors.Count > 0) return false;

                var generator = new Sql180ScriptGenerator(_options);
                generator.GenerateScript(fragment, out string output);
                // Surrounding newlines are trimmed so the GO joins in Format control line breaks
                // between batches.
                formatted = (output ?? string.Empty).Trim('\r', '\n');
                return true;
            }
        }

        private static IEnumerable<string> SplitOnGo(string sql, MatchCollection separators)
        {
            int last = 0;
            foreach (Match m in separators)
            {
                yield return sql.Substring(last, m.Index - last);
                last = m.Index + m.Length;
            }
            yield return sql.Substring(last);
        }
    }
}
