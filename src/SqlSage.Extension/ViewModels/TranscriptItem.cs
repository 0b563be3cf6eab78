using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;

namespace SqlSage.Extension.ViewModels
{
    public enum TranscriptKind { User, Assistant, Notice, Error }

    /// <summary>One line of the chat transcript; an answer's text grows as it streams in.</summary>
    public sealed class TranscriptItem : INotifyPropertyChanged
    {
        private string _text;

        public TranscriptItem(TranscriptKind kind, string text)
        {
            Kind = kind;
            _text = text ?? string.Empty;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public TranscriptKind Kind { get; }

        public bool IsError => Kind == TranscriptKind.Error;

        public string Header => Kind == TranscriptKind.User ? "You" : Kind == TranscriptKind.Assistant ? "SQL Sage" : Kind == TranscriptKind.Error ? "Error" : "Note";

        public string Text
        {
            get => _text;
            set { _text = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Text))); }
        }

        /// <summary>The answer's sql code blocks, each with its editor actions.</summary>
        public ObservableCollection<SqlBlock> SqlBlocks { get; } = new ObservableCollection<SqlBlock>();
    }

    public sealed class SqlBlock
    {
        public SqlBlock(string sql, ICommand insert, ICommand newQuery)
        {
            Sql = sql;
            InsertCommand = insert;
            NewQueryCommand = newQuery;
        }

        public string Sql { get; }
        public string Preview => Sql.Split('\n')[0].Trim();
        public ICommand InsertCommand { get; }
        public ICommand NewQueryCommand { get; }
    }

    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;
        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;
        public void Execute(object parameter) => _execute(parameter);
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
