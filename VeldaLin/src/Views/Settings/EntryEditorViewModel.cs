/*
 * Binding helpers for an entry editor. NotifyBase supplies property-change notification, while
 * ColumnAccessor and ColumnEntry read and write values by column name, through delegates or
 * through an EntryDraft. Choice and AddCardMarker are plain value holders. Writes through the
 * accessors raise no notification, so callers must call Refresh after the data changes for
 * bindings to reread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using VeldaLin.Data;

namespace VeldaLin.Views.Settings
{
    // ------------------------------------------------------------------
    // Base: INotifyPropertyChanged plumbing
    // ------------------------------------------------------------------
    public abstract class NotifyBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void Raise([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Returns false and raises nothing when the default comparer finds the values equal.
        /// CallerMemberName supplies the calling property's name.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Raise(name);
            return true;
        }
    }

    public sealed class ColumnAccessor<T> : NotifyBase
    {
        private readonly Func<string, T> _get;
        private readonly Action<string, T> _set;

        public ColumnAccessor(Func<string, T> get, Action<string, T> set)
        {
            _get = get;
            _set = set;
        }

        public T this[string column]
        {
            get { return _get(column); }
            set { _set(column, value); }
        }

        /// <summary>
        /// "Item[]" is the name WPF bindings watch for indexer changes, so every column binding
        /// refreshes at once.
        /// </summary>
        public void Refresh() => Raise("Item[]");
    }

    public sealed class ColumnEntry : NotifyBase
    {
        private readonly EntryDraft _draft;

        public ColumnEntry(EntryDraft draft, string name)
        {
            _draft = draft;
            Name = name;
        }

        public string Name { get; }

        public string Value
        {
            get { return _draft.GetField(Name); }
            set { _draft.SetField(Name, value); }
        }

        /// <summary>
        /// Reads the draft's Errors indexer, keyed by this column's name.
        /// </summary>
        public string Error => _draft.Errors[Name];

        public void Refresh()
        {
            // Both properties are raised so that bindings to the value and to its error reread
            // together.
            Raise("Value");
            Raise("Error");
        }
    }

    public sealed class Choice
    {
        public Choice(string value, string label)
        {
            Value = value;
            Label = label;
        }

        public string Value { get; }
        public string Label { get; }
    }

    public sealed class AddCardMarker
    {
        public CustomDataKind Kind { get; set; }
        public string Label { get; set; }
    }
}
