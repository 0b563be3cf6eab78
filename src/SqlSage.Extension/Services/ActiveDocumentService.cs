using System;
using Microsoft.VisualStudio.Shell;

namespace SqlSage.Extension
{
    /// <summary>Snapshot of the active document's SQL text, read live at the moment of the call.</summary>
    internal sealed class ActiveDocumentInfo
    {
        public ActiveDocumentInfo(string title, string fullText, string selectedText, int lineCount, string fullName = null)
        {
            Title = title;
            // Null text is stored as empty, so readers never need a null check.
            FullText = fullText ?? string.Empty;
            SelectedText = selectedText ?? string.Empty;
            LineCount = lineCount;
            FullName = fullName;
        }

        /// <summary>Document name, e.g. "Query1.sql".</summary>
        public string Title { get; }

        /// <summary>Full path when the document is backed by a file, else null.</summary>
        public string FullName { get; }

        public string FullText { get; }

        /// <summary>Non-empty only when the editor has an actual text selection.</summary>
        public string SelectedText { get; }

        public int LineCount { get; }

        public bool HasSelection => !string.IsNullOrEmpty(SelectedText);
    }

    /// <summary>Reads the currently active SSMS/VS document through the EnvDTE automation model.
    /// UI thread only — every entry point asserts it.</summary>
    internal static class ActiveDocumentService
    {
        /// <summary>Reads the CURRENTLY active document — live snapshot on every call, never cached.</summary>
        public static ActiveDocumentInfo TryReadActiveDocument()
        {
            // Throws when called off the UI thread instead of switching to it.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryReadActiveDocument));
            try
            {
                if (!(Package.GetGlobalService(typeof(EnvDTE.DTE)) is EnvDTE.DTE dte))
                    return null;
                EnvDTE.Document doc;
                // A throwing ActiveDocument getter is treated the same as no active document.
                try { doc = dte.ActiveDocument; } catch { return null; }
                if (doc == null)
                    return null;
                return ReadFromDocument(doc);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Reads a SPECIFIC, still-open document by its full path: iterates the open
        /// documents to find one whose FullName matches, then reuses the same TextDocument read
        /// as the active-document path.</summary>
        public static ActiveDocumentInfo TryReadDocumentByFullName(string fullName)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryReadDocumentByFullName));
            if (string.IsNullOrEmpty(fullName))
                return null;
            try
            {
                if (!(Package.GetGlobalService(typeof(EnvDTE.DTE)) is EnvDTE.DTE dte) || dte.Documents == null)
                    return null;
                foreach (EnvDTE.Document doc in dte.Documents)
                {
                    if (doc == null)
                        continue;
                    string docFull;
                    // A document whose FullName throws is skipped, and the search continues with
                    // the rest.
                    try { docFull = doc.FullName; } catch { continue; }
                    // Paths match case-insensitively, and the first open document that matches
                    // wins.
                    if (!string.Equals(docFull, fullName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // Reuses the EXACT same TextDocument read as the active-document path.
                    return ReadFromDocument(doc);
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Shared TextDocument read: returns an info with whatever text was obtained (even
        /// empty when only a selection is present); null when no TextDocument is reachable or BOTH
        /// reads are empty.</summary>
        private static ActiveDocumentInfo ReadFromDocument(EnvDTE.Document doc)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(ReadFromDocument));
            // Windows without a text buffer return no TextDocument here, so they are reported as
            // null rather than as empty text.
            if (!(doc.Object("TextDocument") is EnvDTE.TextDocument textDoc))
                return null;

            var title = SafeName(doc);
            var fullName = SafeFullName(doc);

            var fullText = string.Empty;
            var lineCount = 0;
            try
            {
                var edit = textDoc.StartPoint.CreateEditPoint();
                fullText = edit.GetText(textDoc.EndPoint) ?? string.Empty;
                // EnvDTE lines are 1-based, so a one-line document gives 1. If only this line
                // throws, FullText keeps its value and LineCount stays 0.
                lineCount = textDoc.EndPoint.Line;
            }
            catch
            {
                // leave defaults
            }

            var selectedText = string.Empty;
            try
            {
                var selection = textDoc.Selection;
                // A caret with no extent counts as empty, so SelectedText stays empty and
                // HasSelection is false.
                if (selection != null && !selection.IsEmpty)
                    selectedText = selection.Text ?? string.Empty;
            }
            catch
            {
                // no selection / unsupported
            }

            // Whitespace-only text with no selection gives null. If a selection exists, the info
            // is still returned, possibly with blank FullText.
            if (string.IsNullOrWhiteSpace(fullText) && string.IsNullOrWhiteSpace(selectedText))
                return null;

            return new ActiveDocumentInfo(title, fullText, selectedText, lineCount, fullName);
        }

        private static string SafeName(EnvDTE.Document doc)
        {
            try
            {
                var name = doc.Name;
                // A blank or throwing Name falls back to "query", so Title is never null or blank.
                return string.IsNullOrWhiteSpace(name) ? "query" : name.Trim();
            }
            catch
            {
                return "query";
            }
        }

        private static string SafeFullName(EnvDTE.Document doc)
        {
            try
            {
                var full = doc.FullName;
                // A blank path becomes null, so callers test only for null.
                return string.IsNullOrWhiteSpace(full) ? null : full;
            }
            catch
            {
                return null;
            }
        }
    }
}
