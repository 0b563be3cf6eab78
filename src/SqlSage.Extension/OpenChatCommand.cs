/*
 * Registers a menu command that shows the chat tool window, creating it if needed. Registration
 * switches to the UI thread first and quietly does nothing when the menu command service isn't
 * available.
 */
using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace SqlSage.Extension
{
    /// <summary>The "Open SQL Sage" command (View > Other Windows): shows the chat tool window.</summary>
    internal static class OpenChatCommand
    {
        public static async Task InitializeAsync(AsyncPackage package)
        {
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync(package.DisposalToken);
            if (!(await package.GetServiceAsync(typeof(IMenuCommandService)) is OleMenuCommandService commands))
                return;
            var id = new CommandID(SqlSagePackage.CommandSet, SqlSagePackage.OpenChatCommandId);
            // The click starts the work on the package's task factory without waiting;
            // FileAndForget records any failure, including the exception thrown when no window
            // frame exists, under the given name.
            commands.AddCommand(new MenuCommand((s, e) => package.JoinableTaskFactory.RunAsync(async () =>
            {
                ToolWindowPane window = await package.ShowToolWindowAsync(typeof(ChatToolWindow), 0, true, package.DisposalToken);
                if (window?.Frame == null)
                    throw new NotSupportedException("Cannot create the SQL Sage tool window.");
            }).FileAndForget("SqlSage/OpenChat"), id));
        }
    }
}
