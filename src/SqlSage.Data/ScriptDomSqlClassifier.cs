/*
 * Decides how risky a T-SQL script is by splitting it at GO separator lines, parsing each batch
 * with ScriptDom's TSql180Parser and walking the parse tree with a visitor. Each batch yields a
 * class and a reason, and the script takes the highest-ranked class over all its batches, ordered
 * by Rank as ReadOnly, Mutating, Schema, then anything else. A batch that fails to parse is
 * Unsafe. The visitor also escalates to Unsafe for EXEC, for linked-server or ad hoc rowsets, and
 * for any statement type it does not list. Once a batch is above ReadOnly, the reason kept is the
 * first one given at the highest rank reached.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using SqlSage.Contracts;

namespace SqlSage.Data
{
    /// <summary>
    /// Classifies T-SQL by actually PARSING it with Microsoft's ScriptDom (TSql180Parser), instead of
    /// keyword-sniffing. Unparseable or unrecognized input classifies as Unsafe (fail-safe).
    /// </summary>
    public sealed class ScriptDomSqlClassifier : ISqlClassifier
    {
        // GO is a batch separator, not valid T-SQL -> split and classify each batch.
        private static readonly Regex GoSeparator = new Regex(
            @"^[\t ]*GO[\t ]*(?<count>\d+)?[\t ]*(?:--.*)?\r?$",
            RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public SqlClassification Classify(string sql)
        {
            // Blank input returns ReadOnly without parsing at all.
            if (string.IsNullOrWhiteSpace(sql))
                return new SqlClassification(SqlClass.ReadOnly, "Empty batch: nothing to execute.");

            // These defaults survive only when every batch is blank, e.g. "GO\nGO", which yields
            // only whitespace pieces.
            SqlClass worst = SqlClass.ReadOnly;
            string worstReason = "No executable statements (comments/whitespace only).";
            bool any = false;

            foreach (string batch in SplitOnGo(sql))
            {
                if (string.IsNullOrWhiteSpace(batch)) continue;
                SqlClassification c = ClassifyBatch(batch);
                // The !any test lets the first non-blank batch replace the default reason even at
                // rank 0. For batches "SELECT 1" then "INSERT ...", the result goes ReadOnly, then
                // Mutating, with the INSERT reason.
                if (!any || Rank(c.Class) > Rank(worst))
                {
                    worst = c.Class;
                    worstReason = c.Reason;
                    any = true;
                }
                // Nothing ranks above Unsafe, so later batches cannot change the result.
                if (worst == SqlClass.Unsafe) break;
            }
            return new SqlClassification(worst, worstReason);
        }

        private static SqlClassification ClassifyBatch(string batch)
        {
            // A fresh parser is built per batch, with quoted identifiers on, so "x" parses as a
            // name and not a string.
            var parser = new TSql180Parser(initialQuotedIdentifiers: true);
            IList<ParseError> errors;
            TSqlFragment fragment;
            using (var r = new StringReader(batch))
                fragment = parser.Parse(r, out errors);

            // Any parse error makes the whole batch Unsafe, and only the first error message is
            // reported.
            if (errors != null && errors.Count > 0)
                return new SqlClassification(SqlClass.Unsafe,
                    "Parse error (cannot prove read-only): " + errors[0].Message);

            var visitor = new ClassifyingVisitor();
            fragment.Accept(visitor);
            return new SqlClassification(visitor.Worst, visitor.Reason);
        }

        private static IEnumerable<string> SplitOnGo(string sql)
        {
            int last = 0;
            foreach (Match m in GoSeparator.Matches(sql))
            {
                // Each GO line, including its repeat count and trailing comment, is left out of
                // both neighbouring batches. "SELECT 1\nGO\nSELECT 2" yields "SELECT 1\n" and
                // "\nSELECT 2".
                yield return sql.Substring(last, m.Index - last);
                last = m.Index + m.Length;
            }
            yield return sql.Substring(last);
        }

        /// <summary>
        /// Any value other than the three named ones ranks 3, equal to Unsafe.
        /// </summary>
        internal static int Rank(SqlClass c) => c switch
        {
            SqlClass.ReadOnly => 0,
            SqlClass.Mutating => 1,
            SqlClass.Schema => 2,
            _ => 3
        };

        /// <summary>
        /// Holds the worst class and its reason for one batch; each statement or expression the
        /// tree walk reaches can only raise the class.
        /// </summary>
        private sealed class ClassifyingVisitor : TSqlFragmentVisitor
        {
            // Statements that are purely control-flow / session / local state, with NO external side effect.
            private static readonly HashSet<string> Benign = new HashSet<string>(StringComparer.Ordinal)
            {
                "DeclareVariableStatement", "DeclareTableVariableStatement", "SetVariableStatement",
                "PredicateSetStatement", "SetOnOffStatement", "GeneralSetCommandStatement",
                "SetStatisticsStatement", "SetRowCountStatement", "SetTransactionIsolationLevelStatement",
                "SetTextSizeStatement", "SetCommandStatement", "PrintStatement",
                "IfStatement", "WhileStatement", "BeginEndBlockStatement", "TryCatchStatement",
                "BeginTransactionStatement", "CommitTransactionStatement", "RollbackTransactionStatement",
                "SaveTransactionStatement", "UseStatement", "ThrowStatement", "RaiseErrorStatement",
                "ReturnStatement", "BreakStatement", "ContinueStatement", "GoToStatement",
                "LabelStatement", "WaitForStatement", "DeclareCursorStatement",
                "OpenCursorStatement", "CloseCursorStatement", "FetchCursorStatement",
                "DeallocateCursorStatement"
            };

            /// <summary>
            /// Names of statement types that change data but not schema; a match ranks as Mutating.
            /// </summary>
            private static readonly HashSet<string> Dml = new HashSet<string>(StringComparer.Ordinal)
            {
                "InsertStatement", "UpdateStatement", "DeleteStatement", "MergeStatement",
                "BulkInsertStatement", "InsertBulkStatement", "UpdateTextStatement", "WriteTextStatement"
            };

            public SqlClass Worst { get; private set; } = SqlClass.ReadOnly;
            public string Reason { get; private set; } = "No executable statements.";

            /// <summary>
            /// Escalate replaces the class only on a strictly higher rank, so the first reason at a
            /// given rank is kept.
            /// </summary>
            private void Escalate(SqlClass c, string reason)
            {
                if (Rank(c) > Rank(Worst)) { Worst = c; Reason = reason; }
            }

            public override void Visit(TSqlStatement node)
            {
                // Matching is on the exact runtime ScriptDom class name, compared ordinally.
                string name = node.GetType().Name;

                // The reason is rewritten only while still ReadOnly, so a reason from an earlier
                // escalation is never overwritten.
                if (name == "SelectStatement")
                {
                    // Refined below: SELECT INTO / side-effect calls / remote and file rowsets escalate.
                    if (Worst == SqlClass.ReadOnly) Reason = "Pure SELECT statement(s): no INTO and no side effects.";
                }
                else if (Dml.Contains(name))
                    Escalate(SqlClass.Mutating, "Data mutation: " + name + " (requires confirmation).");
                else if (name.StartsWith("Create", StringComparison.Ordinal) ||
                         name.StartsWith("Alter", StringComparison.Ordinal) ||
                         name.StartsWith("Drop", StringComparison.Ordinal) ||
                         name == "TruncateTableStatement")
                    Escalate(SqlClass.Schema, "Schema change (DDL): " + name + " (requires confirmation).");
                else if (name == "ExecuteStatement" || name == "ExecuteAsStatement" ||
                         name.StartsWith("Execute", StringComparison.Ordinal))
                    Escalate(SqlClass.Unsafe, "EXEC / sp_executesql / dynamic SQL cannot be statically proven safe: " + name + ".");
                else if (Benign.Contains(name))
                {
                    // This replaces only the initial default reason, so "DECLARE @x int; SELECT
                    // @x" ends with the SELECT reason, not this one.
                    if (Worst == SqlClass.ReadOnly && Reason.StartsWith("No executable", StringComparison.Ordinal))
                        Reason = "Read-only / control-flow statements only.";
                }
                else
                    Escalate(SqlClass.Unsafe, "Statement not provably read-only: " + name + ".");
            }

            /// <summary>
            /// This overload runs for SELECT nodes in addition to the TSqlStatement overload, which
            /// sets only the reason.
            /// </summary>
            public override void Visit(SelectStatement node)
            {
                // SELECT ... INTO creates and populates a table: a real write, even though the
                // statement is lexically a SELECT.
                if (node.Into != null)
                    Escalate(SqlClass.Mutating, "SELECT ... INTO creates and populates a table (requires confirmation).");
            }

            public override void Visit(NextValueForExpression node)
            {
                // NEXT VALUE FOR advances a sequence: a side effect even inside a SELECT.
                Escalate(SqlClass.Mutating, "NEXT VALUE FOR advances a sequence (side effect, requires confirmation).");
            }

            /// <summary>
            /// Any other table reference leaves the class unchanged.
            /// </summary>
            public override void Visit(TableReference node)
            {
                // OPENQUERY / OPENROWSET / OPENDATASOURCE run a statement on another server or read a server-side
                // file: what they do there cannot be seen from the SELECT.
                if (node is OpenQueryTableReference || node is OpenRowsetTableReference || node is BulkOpenRowset ||
                    node is OpenRowsetCosmos || node is AdHocTableReference)
                    Escalate(SqlClass.Unsafe, "Linked-server or ad hoc rowset source cannot be statically proven safe: " + node.GetType().Name + ".");
            }
        }
    }
}
