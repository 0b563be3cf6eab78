using System;
using Microsoft.VisualStudio.Shell;

namespace SqlSage.Extension
{
    /// <summary>
    /// Sole routine for writing chat-generated SQL into an editor.
    /// </summary>
    internal static class EditorInsertionService
    {
        /// <summary>
        /// Replaces the active document's selection with the text (VS replaces an active selection
        /// natively); the inserted text stays selected. Returns false so the caller can route to
        /// "new query" when there is no active document.
        /// </summary>
        public static bool InsertIntoActiveDocument(string text)
        {
            // DTE is COM automation and must be used on the UI thread; this throws up front
            // instead of failing somewhere inside COM.
            ThreadHelper.ThrowIfNotOnUIThread(nameof(InsertIntoActiveDocument));
            if (string.IsNullOrEmpty(text))
                return false;

            try
            {
                if (!(Package.GetGlobalService(typeof(EnvDTE.DTE)) is EnvDTE.DTE dte))
                    return false;
                EnvDTE.Document doc;
                // Reading ActiveDocument has its own guard so that a throw there counts as "no
                // document" and the caller can fall back to a new query.
                try { doc = dte.ActiveDocument; } catch { return false; }
                if (doc == null)
                    return false;
                return InsertInto(doc, text);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Opens a NEW query window carrying the text ("add a new tab") — the safe path.</summary>
        public static bool OpenInNewQuery(string text)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(OpenInNewQuery));
            if (string.IsNullOrEmpty(text))
                return false;

            try
            {
                if (!(Package.GetGlobalService(typeof(EnvDTE.DTE)) is EnvDTE.DTE dte))
                    return false;
                // The newly opened window is expected to become the active document, which is read
                // just below as the insert target.
                if (!TryOpenNewQueryWindow(dte))
                    return false;
                EnvDTE.Document doc;
                try { doc = dte.ActiveDocument; } catch { doc = null; }
                return doc != null && InsertInto(doc, text);
            }
            catch (Exception)
            {
                return false;
            }
        }

        #region Editor internals

        private static bool InsertInto(EnvDTE.Document doc, string text)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(InsertInto));
            try
            {
                // Documents without a text model give null here, so the method returns false
                // instead of inserting.
                var textDoc = doc.Object("TextDocument") as EnvDTE.TextDocument;
                if (textDoc == null)
                    return false;
                // vsInsertFlagsContainNewText — replaces the selection and leaves the new text selected;
                // nothing runs (only an explicit Execute command would do that).
                var selection = textDoc.Selection;
                if (selection == null)
                    return false;
                selection.Insert(text, (int)EnvDTE.vsInsertFlags.vsInsertFlagsContainNewText);
                // A focus failure does not undo the insert, so the result stays true.
                try { doc.Activate(); } catch { /* focus is best-effort */ }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool TryOpenNewQueryWindow(EnvDTE.DTE dte)
        {
            ThreadHelper.ThrowIfNotOnUIThread(nameof(TryOpenNewQueryWindow));
            // Command names differ between versions, so try the candidates until one succeeds.
            var commands = new[] { "Query.NewQueryWithCurrentConnection", "Query.NewSQLQuery", "File.NewQuery" };
            // Tried in order, and the first command that does not throw wins, so the
            // connection-carrying query window is preferred.
            foreach (var cmd in commands)
            {
                try
                {
                    dte.ExecuteCommand(cmd, string.Empty);
                    return true;
                }
                catch
                {
                    // try the next candidate
                }
            }
            try
            {
                // Last resort: a plain text editor named "SQL Sage". The text still lands
                // somewhere, but no SQL connection is attached.
                dte.ItemOperations.NewFile(@"General\Text File", "SQL Sage",
                    EnvDTE.Constants.vsViewKindTextView);
                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion
    }
}
