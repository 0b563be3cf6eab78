/*
 * Hosts the chat pane. Its constructor puts three ChatProvider descriptors (two backed by a CLI,
 * one by an API key), a settings store, a session manager and a connection callback into one
 * ChatViewModel, and shows that view model through ChatView. Each provider is a set of delegates
 * that the view model calls later. The builders capture the executable path or the key store in
 * closures, so probes, sign-in, model listing and session creation all use the same values. When
 * the pane is disposed, the view model flushes its active session before base cleanup runs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Shell;
using SqlSage.Contracts;
using SqlSage.Core;
using SqlSage.Data;
using SqlSage.Extension.Gateways;
using SqlSage.Extension.Providers;
using SqlSage.Extension.ViewModels;

namespace SqlSage.Extension
{
    /// <summary>
    /// Host pane for the chat UI. On create it builds the three providers and wires the ChatViewModel
    /// to the active SSMS connection / session manager, then renders ChatView as the WPF content.
    /// </summary>
    [Guid(WindowGuidString)]
    public sealed class ChatToolWindow : ToolWindowPane
    {
        public const string WindowGuidString = "d33d9522-1ba8-48e2-a2b1-013edb90326a";

        public ChatToolWindow() : base(null)
        {
            Caption = "SQL Sage";
            var claude = BuildClaudeProvider();
            var openai = BuildOpenAiProvider();
            // Every API-key delegate captures this one SecureKeyStore, so a key saved through
            // SaveApiKey is the key that LoadModelsAsync and CreateSession later read.
            var byok = BuildByokProvider(new SecureKeyStore());
            var providers = new List<ChatProvider> { claude, openai, byok };
            var store = new ProviderSettingsStore();
            var sessions = new SessionManager();
            // The connection is passed as a delegate rather than a value, so the SSMS connection
            // is read again each time the view model invokes it. SsmsConnectionReader throws when
            // called off the UI thread, so those calls must come from the UI thread.
            var vm = new ChatViewModel(providers, store, () => SsmsConnectionReader.TryReadActiveConnection(), sessions);
            Content = new ChatView { DataContext = vm };
        }

        // -------- provider construction --------

        private static ChatProvider BuildClaudeProvider()
        {
            // This gateway instance only reports the executable path, availability and model list.
            // IsAvailable is read once, here, when the pane is built.
            var defaultGateway = new CliDelegationGateway();
            var exePath = defaultGateway.ExecutablePath;
            return new ChatProvider
            {
                Id = "claude",
                Kind = ProviderKind.Claude,
                DisplayName = "Claude",
                ChannelLabel = "via Claude Code",
                SignInButtonText = "Sign in with Claude",
                InstallButtonText = "Install Claude Code",
                ExecutablePath = exePath,
                IsAvailable = defaultGateway.IsAvailable,
                SupportsTools = true,
                CapabilityNote = null,
                Models = MapModels(CuratedModels.ClaudeCli),
                LoadModelsAsync = ct => defaultGateway.ListModelsAsync(ct),
                DefaultModelId = "sonnet",
                ProbeAuthAsync = async ct =>
                {
                    var s = await ClaudeCliAuth.ProbeAsync(exePath, ct).ConfigureAwait(false);
                    // The probe's Email is stored as the provider-neutral Account.
                    return new ProviderAuthResult { LoggedIn = s.LoggedIn, Account = s.Email, ProbeFailed = s.ProbeFailed };
                },
                LaunchSignIn = () => ClaudeCliAuth.LaunchSignIn(exePath),
                OpenInstallPage = ClaudeCliAuth.OpenInstallPage,
                // The SQL tool handler is created first and handed to the gateway; a fresh gateway is
                // built per session.
                CreateSession = (conn, modelId) =>
                {
                    // For this provider the tool handler goes into the gateway and the ChatSession
                    // gets null, so the gateway serves tool calls. The API-key provider does the
                    // opposite.
                    var toolHandler = new SqlToolHandler(conn);
                    var gw = new CliDelegationGateway(executablePath: exePath, toolHandler: toolHandler);
                    return new ChatSession(gw, null) { Model = modelId };
                }
            };
        }

        private static ChatProvider BuildOpenAiProvider()
        {
            var defaultGateway = new CodexCliGateway();
            var exePath = defaultGateway.ExecutablePath;
            return new ChatProvider
            {
                Id = "openai",
                Kind = ProviderKind.OpenAi,
                DisplayName = "OpenAI",
                ChannelLabel = "via Codex",
                SignInButtonText = "Sign in with OpenAI",
                InstallButtonText = "Install Codex",
                ExecutablePath = exePath,
                IsAvailable = defaultGateway.IsAvailable,
                SupportsTools = false,
                CapabilityNote = "OpenAI (Codex) runs as chat only — live SQL execution (tools) is Claude-only for now.",
                Models = MapModels(CuratedModels.Codex),
                LoadModelsAsync = ct => defaultGateway.ListModelsAsync(ct),
                DefaultModelId = "gpt-5.4-mini",
                ProbeAuthAsync = async ct =>
                {
                    var s = await CodexCliAuth.ProbeAsync(exePath, ct).ConfigureAwait(false);
                    return new ProviderAuthResult { LoggedIn = s.LoggedIn, Account = s.Account, ProbeFailed = s.ProbeFailed };
                },
                LaunchSignIn = () => CodexCliAuth.LaunchSignIn(exePath),
                OpenInstallPage = CodexCliAuth.OpenInstallPage,
                // A fresh chat-only gateway per session (no tool handler).
                CreateSession = (conn, modelId) =>
                {
                    // The model id is given to the gateway as its default and also to the session.
                    var gw = new CodexCliGateway(executablePath: exePath, defaultModel: modelId);
                    return new ChatSession(gw, null) { Model = modelId };
                }
            };
        }

        private static ChatProvider BuildByokProvider(SecureKeyStore keyStore)
        {
            // This provider has no executable, so IsAvailable is fixed to true and the sign-in and
            // install actions are null. Readiness is tracked through HasApiKey and the probe,
            // which sets LoggedIn from keyStore.HasKey alone.
            return new ChatProvider
            {
                Id = "byok-anthropic",
                Kind = ProviderKind.ByokAnthropic,
                DisplayName = "Anthropic (API key)",
                ChannelLabel = "via API key",
                SignInButtonText = "Set API key",
                InstallButtonText = "Set API key",
                ExecutablePath = null,
                IsAvailable = true,
                SupportsTools = true,
                CapabilityNote = null,
                RequiresApiKey = true,
                HasApiKey = () => keyStore.HasKey,
                SaveApiKey = key => keyStore.Save(key),
                ClearApiKey = () => keyStore.Clear(),
                Models = MapModels(CuratedModels.ByokAnthropic),
                LoadModelsAsync = ct => new ByokAnthropicGateway(keyStore.Load(), "claude-sonnet-4-5").ListModelsAsync(ct),
                DefaultModelId = "claude-sonnet-5",
                ProbeAuthAsync = ct => Task.FromResult(new ProviderAuthResult { LoggedIn = keyStore.HasKey, Account = null }),
                LaunchSignIn = null,
                OpenInstallPage = null,
                CreateSession = (conn, modelId) =>
                {
                    // keyStore.Load() runs each time a session is created, so a key changed later
                    // affects only sessions created after the change.
                    var gw = new ByokAnthropicGateway(keyStore.Load(), modelId);
                    // Here the ChatSession receives the tool handler, because this gateway is
                    // built from only a key and a model id.
                    var toolHandler = new SqlToolHandler(conn);
                    return new ChatSession(gw, toolHandler) { Model = modelId };
                }
            };
        }

        /// <summary>
        /// Converts curated ModelInfo entries to ProviderModel using Id and DisplayName. A null
        /// list gives an empty list and null entries are skipped, so [a, null, b] gives two models.
        /// </summary>
        internal static IReadOnlyList<ProviderModel> MapModels(IReadOnlyList<ModelInfo> models)
        {
            var result = new List<ProviderModel>();
            if (models != null)
            {
                foreach (var m in models)
                {
                    if (m != null)
                    {
                        result.Add(new ProviderModel(m.Id, m.DisplayName));
                    }
                }
            }
            return result;
        }

        // Flush the active session when the pane is destroyed.
        protected override void Dispose(bool disposing)
        {
            // Flushes only when disposing managed state and when the content is still a ChatView
            // bound to a ChatViewModel. Otherwise nothing is flushed before base disposal.
            if (disposing && Content is ChatView v && v.DataContext is ChatViewModel vm) vm.FlushActiveSessionOnClose();
            base.Dispose(disposing);
        }
    }
}
