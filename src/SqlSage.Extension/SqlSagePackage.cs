using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace SqlSage.Extension
{
    /// <summary>
    /// Root VSIX package for SQL Sage. Registers the chat tool window and the "Open SQL Sage" command,
    /// and auto-shows the chat window once the shell is idle. Background-load friendly.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid(PackageGuidString)]
    // Background auto-load once the shell is initialized.
    [ProvideAutoLoad(VSConstants.UICONTEXT.ShellInitialized_string, PackageAutoLoadFlags.BackgroundLoad)]
    [ProvideToolWindow(typeof(ChatToolWindow), Style = VsDockStyle.Tabbed, Window = Microsoft.VisualStudio.Shell.Interop.ToolWindowGuids.SolutionExplorer)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    public sealed class SqlSagePackage : AsyncPackage
    {
        /// <summary>SqlSagePackage GUID string.</summary>
        public const string PackageGuidString = "46f63feb-6c3e-432b-bb9a-c24a9ae39413";

        /// <summary>
        /// Together with OpenChatCommandId, identifies the "Open SQL Sage" command declared in the
        /// menu resource.
        /// </summary>
        public static readonly Guid CommandSet = new Guid("158319fc-03eb-4803-9cea-cd4e8aa9fe61");
        public const int OpenChatCommandId = 256;

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // Must run BEFORE any JoinableTaskFactory.SwitchToMainThreadAsync below so the
            // JoinableTaskContext's parentTaskScheduler is captured on a true background thread.
            await base.InitializeAsync(cancellationToken, progress).ConfigureAwait(false);
            // Registering the menu command and scheduling the idle auto-show both need the main
            // thread, so the switch comes after base initialization.
            await this.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            await OpenChatCommand.InitializeAsync(this);
            // Deferred auto-show once the shell is idle.
            VsTaskLibraryHelper.StartOnIdle(this.JoinableTaskFactory, ShowChatToolWindowAsync, VsTaskRunContext.UIThreadBackgroundPriority).Task.FileAndForget("SqlSage/AutoShow");
        }

        /// <summary>
        /// Auto-shows the chat tool window once the shell is idle.
        /// Wrapped in try/catch + logging so any failure is visible in the ActivityLog instead of silently
        /// vanishing.
        /// </summary>
        private async Task ShowChatToolWindowAsync()
        {
            // DisposalToken abandons the switch if the package is being disposed before the idle
            // callback gets to run.
            await this.JoinableTaskFactory.SwitchToMainThreadAsync(this.DisposalToken);
            try
            {
                // create: true builds the pane on first use; id 0 is the single instance of this
                // tool window.
                var window = await this.ShowToolWindowAsync(typeof(ChatToolWindow), id: 0, create: true, this.DisposalToken);
                // When no window or frame comes back, nothing is shown and nothing is logged.
                if (window?.Frame is Microsoft.VisualStudio.Shell.Interop.IVsWindowFrame frame)
                {
                    // Show reports failure as an HRESULT; ThrowOnFailure turns it into an
                    // exception so it reaches the warning log below.
                    ErrorHandler.ThrowOnFailure(frame.Show());
                    var okLog = await this.GetServiceAsync(typeof(Microsoft.VisualStudio.Shell.Interop.SVsActivityLog)) as Microsoft.VisualStudio.Shell.Interop.IVsActivityLog;
                    okLog?.LogEntry((uint)Microsoft.VisualStudio.Shell.Interop.__ACTIVITYLOG_ENTRYTYPE.ALE_INFORMATION, nameof(SqlSagePackage), "SQL Sage chat tool window auto-shown successfully.");
                }
            }
            catch (Exception ex)
            {
                // The log service is fetched again here because the success path may have thrown
                // before it got one.
                var log = await this.GetServiceAsync(typeof(Microsoft.VisualStudio.Shell.Interop.SVsActivityLog)) as Microsoft.VisualStudio.Shell.Interop.IVsActivityLog;
                log?.LogEntry((uint)Microsoft.VisualStudio.Shell.Interop.__ACTIVITYLOG_ENTRYTYPE.ALE_WARNING, nameof(SqlSagePackage), "Auto-show of the SQL Sage chat tool window failed: " + ex);
            }
        }
    }
}
