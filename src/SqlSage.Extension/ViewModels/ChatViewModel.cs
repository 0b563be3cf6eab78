/*
 * Drives the chat pane: it keeps the chosen provider and model in ProviderSettingsStore, probes
 * the provider's sign-in, turns each sent question into a streamed turn of a ChatSession, and
 * saves the chat through SessionManager. A session is made lazily on send and reused until the
 * provider, model, connection or API key changes. _record is the persisted form of the current
 * chat and is rebuilt from the session's messages after every turn. Opening a saved chat fills the
 * transcript from its messages, and the next send loads them as history into a fresh session.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SqlSage.Contracts;
using SqlSage.Core;
using SqlSage.Data;
using SqlSage.Extension.Providers;

namespace SqlSage.Extension.ViewModels
{
    /// <summary>
    /// The chat window: provider and model choice, sign-in state, the transcript of the active chat and
    /// the list of saved chats. Commands run on the UI thread; awaits resume there.
    /// </summary>
    public sealed class ChatViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Captures the body of each fenced sql block; Singleline lets the lazy body span lines and
        /// stop at the first closing fence. Example: "```sql\nSELECT 1\n```" captures "SELECT 1\n".
        /// </summary>
        private static readonly Regex SqlFence = new Regex(@"```sql[ \t]*\r?\n(.*?)```", RegexOptions.Singleline | RegexOptions.IgnoreCase);

        private readonly ProviderSettingsStore _settings;
        private readonly Func<ConnectionContext> _readConnection;
        private readonly SessionManager _sessions;
        private readonly SqlFormatter _formatter = new SqlFormatter();

        private ChatProvider _selectedProvider;
        private ProviderModel _selectedModel;
        private ProviderAuthResult _auth;
        private string _input;
        private bool _isBusy;
        private bool _includeCurrentQuery;
        private string _contextDocument;
        /// <summary>
        /// Non-null only while a send is running; cancelling it ends the turn.
        /// </summary>
        private CancellationTokenSource _turn;

        /// <summary>
        /// Saving overwrites the file named after this record's Id.
        /// </summary>
        private ChatSessionRecord _record = new ChatSessionRecord();
        /// <summary>
        /// Made by SessionForAsync and cleared when the chat changes; _sessionKey records what it
        /// was made for.
        /// </summary>
        private ChatSession _session;
        private string _sessionKey;

        public ChatViewModel(IReadOnlyList<ChatProvider> providers, ProviderSettingsStore settings,
            Func<ConnectionContext> readConnection, SessionManager sessions)
        {
            Providers = providers ?? Array.Empty<ChatProvider>();
            _settings = settings;
            _readConnection = readConnection;
            _sessions = sessions;

            SendCommand = new RelayCommand(_ => _ = SendAsync(), _ => !IsBusy);
            CancelCommand = new RelayCommand(_ => _turn?.Cancel(), _ => IsBusy);
            NewChatCommand = new RelayCommand(_ => NewChat(), _ => !IsBusy);
            InstallCommand = new RelayCommand(_ => SelectedProvider?.OpenInstallPage?.Invoke());
            SignInCommand = new RelayCommand(_ => { SelectedProvider?.LaunchSignIn?.Invoke(); _ = RefreshAuthAsync(); });
            ClearApiKeyCommand = new RelayCommand(_ => { SelectedProvider?.ClearApiKey?.Invoke(); ApiKeyChanged(); });

            RefreshChats();
            // Restores the remembered provider, else the first one; assigning through the setter
            // also saves it and starts the sign-in probe and model load. With no providers nothing
            // is selected.
            SelectedProvider = Providers.FirstOrDefault(p => p.Id == _settings.SelectedProviderId) ?? Providers.FirstOrDefault();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public IReadOnlyList<ChatProvider> Providers { get; }
        public ObservableCollection<ProviderModel> Models { get; } = new ObservableCollection<ProviderModel>();
        public ObservableCollection<TranscriptItem> Transcript { get; } = new ObservableCollection<TranscriptItem>();
        public ObservableCollection<ChatSessionRecord> Chats { get; } = new ObservableCollection<ChatSessionRecord>();

        public RelayCommand SendCommand { get; }
        public RelayCommand CancelCommand { get; }
        public RelayCommand NewChatCommand { get; }
        public RelayCommand InstallCommand { get; }
        public RelayCommand SignInCommand { get; }
        public RelayCommand ClearApiKeyCommand { get; }

        public ChatProvider SelectedProvider
        {
            get => _selectedProvider;
            set
            {
                // Reselecting the same provider does nothing, so no probe or model load is
                // repeated.
                if (value == null || value == _selectedProvider) return;
                _selectedProvider = value;
                _settings.SelectedProviderId = value.Id;
                // Clearing the old result makes AccountText show the checking message until the
                // new probe answers.
                _auth = null;
                ShowModels(value.Models);
                OnChanged(null); // every readiness property follows the provider
                // Runs in the background; its results are dropped if another provider is picked
                // first.
                _ = LoadProviderAsync(value);
            }
        }

        public ProviderModel SelectedModel
        {
            get => _selectedModel;
            set
            {
                if (value == null || value == _selectedModel) return;
                _selectedModel = value;
                // Remembered per provider. No session is reset here: the model is part of the
                // session key, so the next send makes a new session.
                _settings.SetModel(SelectedProvider.Id, value.Id);
                OnChanged();
            }
        }

        public string ChannelLabel => SelectedProvider?.ChannelLabel;
        public string CapabilityNote => SelectedProvider?.CapabilityNote;
        public string InstallButtonText => SelectedProvider?.InstallButtonText;
        public string SignInButtonText => SelectedProvider?.SignInButtonText;
        public bool ShowInstall => SelectedProvider != null && !SelectedProvider.IsAvailable && SelectedProvider.OpenInstallPage != null;
        /// <summary>
        /// Sign-in is offered only after a probe has answered, and the answer was not signed in,
        /// which includes a failed probe.
        /// </summary>
        public bool ShowSignIn => SelectedProvider != null && SelectedProvider.IsAvailable && SelectedProvider.LaunchSignIn != null
                                  && _auth != null && !_auth.LoggedIn;
        public bool ShowApiKeyBox => SelectedProvider?.RequiresApiKey == true;
        public bool HasApiKey => SelectedProvider?.HasApiKey?.Invoke() == true;
        public string ApiKeyState => HasApiKey ? "An API key is saved (encrypted for your Windows account)." : "No API key saved.";

        public string AccountText
        {
            get
            {
                if (SelectedProvider == null) return null;
                if (!SelectedProvider.IsAvailable) return "Not installed.";
                if (_auth == null) return "Checking sign-in…";
                if (_auth.LoggedIn) return string.IsNullOrEmpty(_auth.Account) ? "Signed in." : "Signed in as " + _auth.Account + ".";
                return _auth.ProbeFailed ? "Couldn't check the sign-in state." : "Not signed in.";
            }
        }

        public string Input
        {
            get => _input;
            set { _input = value; OnChanged(); }
        }

        /// <summary>Adds the active query window's selection, or its whole text, to each message.</summary>
        public bool IncludeCurrentQuery
        {
            get => _includeCurrentQuery;
            set
            {
                _includeCurrentQuery = value;
                // Turning it off forgets the remembered query window, so turning it on again picks
                // up whichever window is active.
                if (!value) _contextDocument = null;
                OnChanged();
            }
        }

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                _isBusy = value;
                OnChanged();
                // The three commands whose CanExecute reads IsBusy must be told to re-query it.
                SendCommand.RaiseCanExecuteChanged();
                CancelCommand.RaiseCanExecuteChanged();
                NewChatCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>Choosing a saved chat opens it; the next message continues it.</summary>
        public ChatSessionRecord SelectedChat
        {
            // Null for a chat not yet saved, since only saved chats are in Chats.
            get => Chats.FirstOrDefault(c => c.Id == _record.Id);
            set
            {
                // Ignored while a turn runs or when that chat is already open.
                if (value == null || value.Id == _record.Id || IsBusy) return;
                // The outgoing chat is saved first; _session is then cleared so the next send
                // builds a session from the chosen chat's messages.
                FlushActiveSessionOnClose();
                _record = value;
                _session = null;
                Transcript.Clear();
                foreach (PersistedMessage m in value.Messages)
                {
                    // User messages and plain assistant answers become items, an assistant message
                    // with a tool call id becomes a tool notice, and messages with any other role
                    // are not shown.
                    if (m.Role == ChatRole.User) Transcript.Add(new TranscriptItem(TranscriptKind.User, m.Text));
                    else if (m.Role == ChatRole.Assistant && string.IsNullOrEmpty(m.ToolCallId)) AddAnswer(m.Text);
                    else if (m.Role == ChatRole.Assistant) Transcript.Add(new TranscriptItem(TranscriptKind.Notice, "Tool: " + ToolName(m.Text)));
                }
                OnChanged();
            }
        }

        public void SaveApiKey(string key)
        {
            SelectedProvider?.SaveApiKey?.Invoke(key);
            ApiKeyChanged();
        }

        /// <summary>Sends the input to the selected provider and streams the answer into the transcript.</summary>
        public async Task SendAsync()
        {
            // The provider is captured once so a provider change during the awaits doesn't
            // redirect this turn.
            ChatProvider provider = SelectedProvider;
            string question = Input?.Trim();
            if (IsBusy || provider == null || string.IsNullOrEmpty(question)) return;

            ConnectionContext connection = _readConnection?.Invoke(); // on the UI thread, before any await
            // Only providers that use tools need a connection; others may send with none, and the
            // session key then ends in empty fields.
            if (connection == null && provider.SupportsTools)
            {
                Transcript.Add(new TranscriptItem(TranscriptKind.Notice,
                    "Connect to a database first (Object Explorer or a query window): " + provider.DisplayName + " works on the active connection."));
                return;
            }

            // The query text goes into the message sent to the model but not into the transcript,
            // which shows the question alone.
            string message = IncludeCurrentQuery ? WithCurrentQuery(question) : question;
            Input = string.Empty;
            Transcript.Add(new TranscriptItem(TranscriptKind.User, question));
            string firstLine = question.Split('\n')[0].Trim();
            // The title is set once, from the first line of the first question: a 100-character
            // line becomes its first 80 characters plus an ellipsis.
            if (string.IsNullOrEmpty(_record.Title))
                _record.Title = firstLine.Length > 80 ? firstLine.Substring(0, 80) + "…" : firstLine;
            IsBusy = true;
            _turn = new CancellationTokenSource();
            try
            {
                ChatSession session = await SessionForAsync(provider, connection, _turn.Token);
                TranscriptItem answer = null;
                var answers = new List<TranscriptItem>();
                await foreach (TurnEvent ev in session.SendAsync(message, connection, _turn.Token))
                {
                    switch (ev)
                    {
                        case TurnEvent.TextDelta d:
                            // A new answer item starts with the first delta and again after every
                            // tool call, so text before and after a tool call goes into separate
                            // items.
                            if (answer == null) { answer = new TranscriptItem(TranscriptKind.Assistant, string.Empty); Transcript.Add(answer); answers.Add(answer); }
                            answer.Text += d.Text;
                            break;
                        case TurnEvent.ToolCallRequested t:
                            Transcript.Add(new TranscriptItem(TranscriptKind.Notice, "Tool: " + t.ToolName + " " + t.JsonInput));
                            answer = null;
                            break;
                        // A failure is shown but the loop keeps reading events.
                        case TurnEvent.Failed f:
                            Transcript.Add(new TranscriptItem(TranscriptKind.Error, f.Message));
                            break;
                    }
                }
                // SQL blocks are extracted only once the stream has ended, so a half-received
                // fence is never matched; a cancelled or failed turn gets none.
                foreach (TranscriptItem a in answers) AddSqlBlocks(a);
            }
            catch (OperationCanceledException)
            {
                Transcript.Add(new TranscriptItem(TranscriptKind.Notice, "Cancelled."));
            }
            catch (Exception ex)
            {
                Transcript.Add(new TranscriptItem(TranscriptKind.Error, ex.Message));
            }
            finally
            {
                // Runs on success, cancel and error alike: clears the turn, re-enables the
                // commands, and saves whatever the session holds with this turn's connection.
                _turn.Dispose();
                _turn = null;
                IsBusy = false;
                Save(connection);
            }
        }

        /// <summary>Saves the active chat (the pane is closing); a running turn is cancelled.</summary>
        public void FlushActiveSessionOnClose()
        {
            // Save(null) keeps the connection names already stored in the record.
            _turn?.Cancel();
            Save(null);
        }

        private void NewChat()
        {
            FlushActiveSessionOnClose();
            _record = new ChatSessionRecord();
            _session = null;
            Transcript.Clear();
            OnChanged(nameof(SelectedChat));
        }

        /// <summary>The session for this provider, model and connection: a new one when any changed,
        /// continuing the chat's transcript.</summary>
        private async Task<ChatSession> SessionForAsync(ChatProvider provider, ConnectionContext connection, CancellationToken ct)
        {
            // Example: provider claude, model m, server s, database d and user u give
            // "claude|m|s|d|u"; any change in these parts, or a key cleared after an API key
            // change, makes a new session.
            string model = SelectedModel?.Id ?? provider.DefaultModelId;
            string key = provider.Id + "|" + model + "|" + connection?.Server + "|" + connection?.Database + "|" + connection?.UserId;
            if (_session != null && key == _sessionKey) return _session;

            ChatSession session = provider.CreateSession(connection, model);
            // The new session continues the chat: its history is the record's saved messages.
            session.LoadHistory(_record.Messages.Select(m => new ChatMessage(m.Role, m.Text, m.ToolCallId)));
            // Server version details are read only with a connection; a failed read leaves them
            // unset, while cancellation still ends the send.
            if (connection != null)
            {
                try
                {
                    ServerInfo info = await new SysCatalogSchemaReader().ReadServerInfoAsync(connection, ct);
                    session.ServerVersion = info.ProductVersion;
                    session.EngineEdition = info.EngineEdition;
                    session.ProductMajorVersion = info.ProductMajorVersion;
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // Without the version the prompt just has no version caveats.
                }
            }
            _session = session;
            _sessionKey = key;
            return session;
        }

        private void Save(ConnectionContext connection)
        {
            // Nothing is written for a chat with no session or no messages, so an empty new chat
            // leaves no file.
            if (_session == null || _session.Messages.Count == 0) return;
            // The record's messages are replaced by the session's full list, tool calls included.
            _record.Messages = _session.Messages.Select(m => new PersistedMessage { Role = m.Role, Text = m.Text, ToolCallId = m.ToolCallId }).ToList();
            _record.LastUsedAt = DateTime.UtcNow;
            if (connection != null)
            {
                _record.ConnectionServer = connection.Server;
                _record.ConnectionDatabase = connection.Database;
                _record.ConnectionUser = connection.UserId;
            }
            _sessions.Save(_record);
            // The list is reread from disk, so the saved chat moves to the top by its new
            // LastUsedAt.
            RefreshChats();
        }

        private void RefreshChats()
        {
            Chats.Clear();
            foreach (ChatSessionRecord r in _sessions.List()) Chats.Add(r);
            OnChanged(nameof(SelectedChat));
        }

        private string WithCurrentQuery(string question)
        {
            // The query window used at the first send is read again by full name on later sends;
            // if it can't be read, the active document is used and remembered instead. Example:
            // question Q with a selection in a window titled T becomes Q, a blank line, "Current
            // query (T, selection):" and the selected text inside an sql fence.
            ActiveDocumentInfo doc = (_contextDocument != null ? ActiveDocumentService.TryReadDocumentByFullName(_contextDocument) : null)
                                     ?? ActiveDocumentService.TryReadActiveDocument();
            // With no readable document the question is sent unchanged.
            if (doc == null) return question;
            _contextDocument = doc.FullName;
            return question + "\n\nCurrent query (" + doc.Title + (doc.HasSelection ? ", selection" : string.Empty) + "):\n```sql\n"
                   + (doc.HasSelection ? doc.SelectedText : doc.FullText) + "\n```";
        }

        private void AddAnswer(string text)
        {
            var item = new TranscriptItem(TranscriptKind.Assistant, text);
            Transcript.Add(item);
            AddSqlBlocks(item);
        }

        /// <summary>
        /// Each sql fence becomes a block with two commands: insert the formatted SQL into the
        /// active editor, falling back to a new query window, or open it in a new query window.
        /// Formatting runs when clicked, and its second result is ignored.
        /// </summary>
        private void AddSqlBlocks(TranscriptItem answer)
        {
            foreach (Match m in SqlFence.Matches(answer.Text))
            {
                string sql = m.Groups[1].Value.Trim();
                answer.SqlBlocks.Add(new SqlBlock(sql,
                    new RelayCommand(p =>
                    {
                        string formatted = _formatter.Format(sql, out _);
                        if (!EditorInsertionService.InsertIntoActiveDocument(formatted)) EditorInsertionService.OpenInNewQuery(formatted);
                    }),
                    new RelayCommand(p => EditorInsertionService.OpenInNewQuery(_formatter.Format(sql, out _)))));
            }
        }

        private async Task LoadProviderAsync(ChatProvider provider)
        {
            // Sign-in is probed before models are loaded.
            await RefreshAuthAsync();
            if (provider.LoadModelsAsync == null) return;
            try
            {
                IReadOnlyList<ModelInfo> live = await provider.LoadModelsAsync(CancellationToken.None);
                // The live list is shown only if this provider is still selected and the list is
                // non-empty; otherwise the provider's own Models list stays.
                if (provider == SelectedProvider && live != null && live.Count > 0) ShowModels(ChatToolWindow.MapModels(live));
            }
            catch (Exception)
            {
                // Keep the provider's own list.
            }
        }

        private async Task RefreshAuthAsync()
        {
            ChatProvider provider = SelectedProvider;
            // Uninstalled providers and ones without a probe are not probed, leaving _auth
            // unchanged.
            if (provider?.ProbeAuthAsync == null || !provider.IsAvailable) return;
            ProviderAuthResult auth;
            // A probe that throws counts as a failed probe, not as signed out.
            try { auth = await provider.ProbeAuthAsync(CancellationToken.None); }
            catch (Exception) { auth = new ProviderAuthResult { ProbeFailed = true }; }
            // A result arriving after another provider was selected is dropped.
            if (provider != SelectedProvider) return;
            _auth = auth;
            OnChanged(nameof(AccountText));
            OnChanged(nameof(ShowSignIn));
        }

        private void ApiKeyChanged()
        {
            _sessionKey = null; // the next send makes a session with the new key
            OnChanged(nameof(HasApiKey));
            OnChanged(nameof(ApiKeyState));
            _ = RefreshAuthAsync();
        }

        /// <summary>Shows a model list; the choice is the remembered model, else the provider's default.</summary>
        private void ShowModels(IReadOnlyList<ProviderModel> models)
        {
            ChatProvider provider = SelectedProvider;
            Models.Clear();
            foreach (ProviderModel m in models ?? Array.Empty<ProviderModel>()) Models.Add(m);
            string wanted = _settings.GetModel(provider.Id) ?? provider.DefaultModelId;
            // Picks the remembered model, then the provider's default, then the first in the list;
            // an empty list leaves no model. The field is set directly, so nothing is written to
            // settings.
            _selectedModel = Models.FirstOrDefault(m => m.Id == wanted)
                             ?? Models.FirstOrDefault(m => m.Id == provider.DefaultModelId)
                             ?? Models.FirstOrDefault();
            OnChanged(nameof(SelectedModel));
        }

        private static string ToolName(string encodedCall)
        {
            // The tool call text is read as JSON with a name property; anything else shows as
            // "tool".
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(encodedCall))
                    return doc.RootElement.GetProperty("name").GetString();
            }
            catch (Exception)
            {
                return "tool";
            }
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name; a null name tells bindings that
        /// every property changed.
        /// </summary>
        private void OnChanged([CallerMemberName] string name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
