/*
 * Shows data collections from DataFileUtils as a read-only, filterable table. Choosing a
 * collection rebuilds a DataTable from its headers and rows and exposes the table's DefaultView.
 * Changing the filter text or column rewrites that view's RowFilter, and every change updates the
 * row-count text. Load errors are caught and reported through StatusText instead of being thrown.
 * RelayCommand supplies the clear-filter command, and RaiseCommandState asks the UI to re-query
 * its enabled state after each change that affects it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows.Input;
using VeldaLin.Core.Utils;

namespace VeldaLin.Views.Settings
{
    public class DatabaseEditorViewModel : INotifyPropertyChanged
    {
        private DataTable _table;
        private DataView _tableView;
        private string _selectedCollection;
        private string _selectedFilterColumn;
        private string _filterText;
        private string _rowCountText;
        private string _statusText;
        /// <summary>
        /// This sentinel sits at the top of FilterColumns and means "match in any column".
        /// ApplyFilter treats a null or empty column the same way.
        /// </summary>
        private const string AllColumnsFilter = "(All columns)";

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<string> Collections { get; }
        public ObservableCollection<string> FilterColumns { get; }
        public ICommand ClearFilterCommand { get; }

        public DatabaseEditorViewModel()
        {
            Collections = new ObservableCollection<string>();
            FilterColumns = new ObservableCollection<string>();
            // The command is enabled while FilterText is non-empty, including whitespace-only
            // text, which ApplyFilter otherwise ignores.
            ClearFilterCommand = new RelayCommand(_ => ClearFilter(), _ => !string.IsNullOrEmpty(FilterText));

            // Loading here selects the first collection, which builds its table before any binding
            // reads TableView.
            LoadCollections();
        }

        public DataView TableView
        {
            get { return _tableView; }
            private set
            {
                // The comparison is by reference, so only a different DataView object raises the
                // change notification.
                if (!ReferenceEquals(_tableView, value))
                {
                    _tableView = value;
                    OnPropertyChanged(nameof(TableView));
                }
            }
        }

        public string SelectedCollection
        {
            get { return _selectedCollection; }
            set
            {
                // Re-selecting the current collection does not reload it. A null or empty value is
                // stored but loads nothing, so the previous table stays shown.
                if (string.Equals(_selectedCollection, value)) return;
                _selectedCollection = value;
                OnPropertyChanged(nameof(SelectedCollection));
                RaiseCommandState();
                if (!string.IsNullOrEmpty(value))
                    LoadCollection(value);
            }
        }

        public string RowCountText
        {
            get { return _rowCountText; }
            private set
            {
                if (_rowCountText != value)
                {
                    _rowCountText = value;
                    OnPropertyChanged(nameof(RowCountText));
                }
            }
        }

        public string SelectedFilterColumn
        {
            get { return _selectedFilterColumn; }
            set
            {
                if (_selectedFilterColumn != value)
                {
                    _selectedFilterColumn = value;
                    OnPropertyChanged(nameof(SelectedFilterColumn));
                    // Choosing another column reapplies the current filter text to that column.
                    ApplyFilter();
                }
            }
        }

        public string FilterText
        {
            get { return _filterText; }
            set
            {
                if (_filterText != value)
                {
                    _filterText = value;
                    OnPropertyChanged(nameof(FilterText));
                    ApplyFilter();
                    RaiseCommandState();
                }
            }
        }

        public string StatusText
        {
            get { return _statusText; }
            private set
            {
                if (_statusText != value)
                {
                    _statusText = value;
                    OnPropertyChanged(nameof(StatusText));
                }
            }
        }

        private void LoadCollections()
        {
            try
            {
                Collections.Clear();
                foreach (string name in DataFileUtils.GetCollectionNames())
                {
                    Collections.Add(name);
                }

                // Assigning SelectedCollection triggers LoadCollection through its setter.
                if (Collections.Count > 0)
                    SelectedCollection = Collections[0];
                else
                    StatusText = "No data collections found.";
            }
            catch (Exception ex)
            {
                StatusText = "Error loading collections: " + ex.Message;
            }
        }

        private void LoadCollection(string name)
        {
            try
            {
                // Old state is cleared before reading, so a failed read leaves an empty grid
                // rather than the previous table. Because _tableView is null at this point,
                // clearing FilterText makes ApplyFilter return early.
                TableView = null;
                _table = null;
                FilterText = string.Empty;
                ResetFilterColumns(null);
                RaiseCommandState();

                string[] headers;
                List<string[]> rows;
                if (!DataFileUtils.TryReadCollection(name, out headers, out rows))
                {
                    RowCountText = string.Empty;
                    StatusText = "Failed to load collection.";
                    return;
                }

                // The table is as wide as the longer of the header array and the longest row.
                int columnCount = GetColumnCount(headers, rows);
                DataTable table = new DataTable(name);
                for (int i = 0; i < columnCount; i++)
                {
                    // Missing headers get positional names: with 3 headers and 5-wide rows, the
                    // last two columns become "Col3" and "Col4".
                    string header = headers != null && i < headers.Length ? headers[i] : "Col" + i.ToString();
                    table.Columns.Add(GetUniqueColumnName(table, header, i));
                }

                foreach (string[] rowItems in rows)
                {
                    DataRow row = table.NewRow();
                    // Cells past a short row's end keep their DBNull default, a null row is
                    // an empty one, and null cells become empty strings.
                    for (int i = 0; rowItems != null && i < rowItems.Length && i < table.Columns.Count; i++)
                    {
                        row[i] = rowItems[i] ?? string.Empty;
                    }
                    table.Rows.Add(row);
                }

                // This marks all rows as unchanged, so the view starts with no pending edits.
                table.AcceptChanges();
                _table = table;
                // The filter columns are rebuilt before the view is set, and ApplyFilter then runs
                // with the empty filter text cleared above.
                ResetFilterColumns(_table);
                TableView = _table.DefaultView;
                ApplyFilter();
                UpdateCounts();
                RaiseCommandState();
                StatusText = "Loaded " + name + " (" + _table.Rows.Count + " rows, " + _table.Columns.Count + " cols)";
            }
            catch (Exception ex)
            {
                // On any error, the editor returns to an empty state with only "(All columns)"
                // available for filtering.
                _table = null;
                TableView = null;
                ResetFilterColumns(null);
                RaiseCommandState();
                RowCountText = string.Empty;
                StatusText = "Error: " + ex.Message;
            }
        }

        private void ClearFilter()
        {
            FilterText = string.Empty;
        }

        private void ApplyFilter()
        {
            if (_tableView == null) return;

            // Whitespace-only text is trimmed to nothing and clears the filter.
            string filterText = FilterText == null ? string.Empty : FilterText.Trim();
            if (string.IsNullOrEmpty(filterText))
            {
                _tableView.RowFilter = string.Empty;
                UpdateCounts();
                return;
            }

            // Each clause converts its column to text and tests it with LIKE '%value%'. Example:
            // text "x" with columns Id and Name gives "Convert([Id], 'System.String') LIKE '%x%'
            // OR Convert([Name], 'System.String') LIKE '%x%'".
            string escapedValue = EscapeLikeValue(filterText);
            string columnName = SelectedFilterColumn;
            if (string.IsNullOrEmpty(columnName) || string.Equals(columnName, AllColumnsFilter))
            {
                string[] filters = _table.Columns.Cast<DataColumn>()
                    .Select(column => "Convert(" + EscapeColumnName(column.ColumnName) + ", 'System.String') LIKE '%" + escapedValue + "%'")
                    .ToArray();
                _tableView.RowFilter = string.Join(" OR ", filters);
            }
            else
            {
                _tableView.RowFilter = "Convert(" + EscapeColumnName(columnName) + ", 'System.String') LIKE '%" + escapedValue + "%'";
            }

            UpdateCounts();
        }

        private void ResetFilterColumns(DataTable table)
        {
            FilterColumns.Clear();
            FilterColumns.Add(AllColumnsFilter);

            if (table != null)
            {
                foreach (DataColumn column in table.Columns)
                {
                    FilterColumns.Add(column.ColumnName);
                }
            }

            // Writing the backing field directly skips the setter's ApplyFilter call. The
            // notification is then raised by hand so the UI shows the sentinel.
            _selectedFilterColumn = AllColumnsFilter;
            OnPropertyChanged(nameof(SelectedFilterColumn));
        }

        private void UpdateCounts()
        {
            if (_table == null)
            {
                RowCountText = string.Empty;
                return;
            }

            int totalRows = _table.Rows.Count;
            // Example: with 120 rows, a filter leaving 7 and 4 columns, the text reads "7 of 120
            // rows, 4 cols". With no filter it reads "120 rows, 4 cols".
            int visibleRows = _tableView == null ? totalRows : _tableView.Count;
            if (visibleRows == totalRows)
            {
                RowCountText = totalRows + " rows, " + _table.Columns.Count + " cols";
            }
            else
            {
                RowCountText = visibleRows + " of " + totalRows + " rows, " + _table.Columns.Count + " cols";
            }
        }

        private static int GetColumnCount(string[] headers, List<string[]> rows)
        {
            int columnCount = headers == null ? 0 : headers.Length;
            if (rows != null && rows.Count > 0)
            {
                // Null rows count as width 0, and the final Max ensures at least one column even
                // with no headers and no rows.
                columnCount = Math.Max(columnCount, rows.Max(r => r == null ? 0 : r.Length));
            }

            return Math.Max(columnCount, 1);
        }

        private static string GetUniqueColumnName(DataTable table, string header, int index)
        {
            // Duplicates get numbered suffixes: three "Name" headers become "Name", "Name 2" and
            // "Name 3". A blank header at index 4 becomes "Col4".
            string name = string.IsNullOrWhiteSpace(header) ? "Col" + index.ToString() : header.Trim();
            string candidate = name;
            int suffix = 2;
            while (table.Columns.Contains(candidate))
            {
                candidate = name + " " + suffix.ToString();
                suffix++;
            }

            return candidate;
        }

        private void RaiseCommandState()
        {
            RelayCommand command = ClearFilterCommand as RelayCommand;
            if (command != null)
                command.RaiseCanExecuteChanged();
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        private static string EscapeColumnName(string columnName)
        {
            // The name is wrapped in brackets, with backslashes and closing brackets
            // backslash-escaped, so names containing spaces or "]" work in RowFilter. For example,
            // "a]b" becomes "[a\]b]".
            return "[" + columnName.Replace("\\", "\\\\").Replace("]", "\\]") + "]";
        }

        private static string EscapeLikeValue(string value)
        {
            // Single quotes are doubled to keep the literal closed. "[", "%" and "*" are bracketed
            // so they match literally, for example "50%" becomes "50[%]". "[" is replaced before
            // "%" and "*" so the brackets those replacements add are not escaped again.
            return value
                .Replace("'", "''")
                .Replace("[", "[[]")
                .Replace("%", "[%]")
                .Replace("*", "[*]");
        }
    }

    /// <summary>
    /// An ICommand that forwards to delegates, where a null predicate means the command can always
    /// run. CanExecuteChanged fires only when RaiseCanExecuteChanged is called.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter) => _execute(parameter);

        public void RaiseCanExecuteChanged()
        {
            EventHandler handler = CanExecuteChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }
    }
}
