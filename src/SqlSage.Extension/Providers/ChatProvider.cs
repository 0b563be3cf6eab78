/*
 * Describes the chat providers the chat window can choose from: each ChatProvider is a set of
 * labels, flags and delegates that ChatViewModel calls to probe sign-in, load models, handle an
 * API key and create a ChatSession. ProviderModel and ProviderAuthResult are the small values
 * passed between them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SqlSage.Contracts;
using SqlSage.Core;

namespace SqlSage.Extension.Providers
{
    public enum ProviderKind
    {
        Claude,
        OpenAi,
        ByokAnthropic
    }

    /// <summary>A model the user can pick.</summary>
    public sealed class ProviderModel
    {
        public ProviderModel(string id, string displayName)
        {
            Id = id;
            // A null or empty display name falls back to the id, so the list shows the id instead.
            DisplayName = string.IsNullOrEmpty(displayName) ? id : displayName;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public override string ToString() => DisplayName;
    }

    /// <summary>The outcome of a provider's sign-in probe.</summary>
    public sealed class ProviderAuthResult
    {
        public bool LoggedIn { get; set; }
        public string Account { get; set; }
        public bool ProbeFailed { get; set; }
    }

    /// <summary>One chat provider as the chat window offers it: labels, models, readiness and how to
    /// make a session for a connection and model.</summary>
    public sealed class ChatProvider
    {
        public string Id { get; set; }
        public ProviderKind Kind { get; set; }
        public string DisplayName { get; set; }
        public string ChannelLabel { get; set; }
        public string SignInButtonText { get; set; }
        public string InstallButtonText { get; set; }
        public string ExecutablePath { get; set; }
        /// <summary>
        /// When false, the chat view offers the install page and skips the sign-in probe.
        /// </summary>
        public bool IsAvailable { get; set; }
        /// <summary>
        /// Providers that use tools refuse to send without an active connection.
        /// </summary>
        public bool SupportsTools { get; set; }
        public string CapabilityNote { get; set; }
        public bool RequiresApiKey { get; set; }
        public Func<bool> HasApiKey { get; set; }
        public Action<string> SaveApiKey { get; set; }
        public Action ClearApiKey { get; set; }
        /// <summary>
        /// The list shown at first; a non-empty result of LoadModelsAsync replaces it while the
        /// provider stays selected.
        /// </summary>
        public IReadOnlyList<ProviderModel> Models { get; set; }
        public Func<CancellationToken, Task<IReadOnlyList<ModelInfo>>> LoadModelsAsync { get; set; }
        /// <summary>
        /// Used when no model is selected or remembered, or the remembered one isn't in the list.
        /// </summary>
        public string DefaultModelId { get; set; }
        public Func<CancellationToken, Task<ProviderAuthResult>> ProbeAuthAsync { get; set; }
        public Action LaunchSignIn { get; set; }
        public Action OpenInstallPage { get; set; }
        /// <summary>
        /// Called with the connection, which may be null, and the model id each time the provider,
        /// model, connection or API key changes.
        /// </summary>
        public Func<ConnectionContext, string, ChatSession> CreateSession { get; set; }

        public override string ToString() => DisplayName;
    }
}
