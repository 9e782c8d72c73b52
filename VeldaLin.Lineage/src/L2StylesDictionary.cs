/*
 * Loads the shared L2 style dictionary from XAML and supplies the Loaded handler that the XAML
 * attaches to data grids.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VeldaLin.Lineage
{
    public partial class L2StylesDictionary : ResourceDictionary
    {
        public L2StylesDictionary()
        {
            InitializeComponent();
        }

        private void L2FrameDataGrid_Loaded(object sender, RoutedEventArgs e)
        {
            var clientGrid = sender as DataGrid;
            // The style is searched from the grid upward, so it depends on where the grid sits in
            // the tree.
            var columnStyle = clientGrid?.TryFindResource("L2FrameDataGridTextStyle") as Style;
            if (clientGrid == null || columnStyle == null)
            {
                return;
            }

            // Only text columns are restyled; other column types keep their own element style.
            foreach (var textColumn in clientGrid.Columns.OfType<DataGridTextColumn>())
            {
                textColumn.ElementStyle = columnStyle;
            }
        }
    }
}
