/*
 * Checks the database settings page and DataFileUtils against the MiniMaps collection, which has 2
 * rows of 25 fields separated by '=', and against a collection name that does not exist.
 */
using System.IO;
using System.Linq;
using VeldaLin.Core.Utils;
using VeldaLin.Views.Settings;
using Xunit;

namespace VeldaLin.Tests.Options
{
    // The database page and the data collections shipped with the program (Data/Collections).
    public class SettingsPageTests
    {
        [Fact]
        public void TheDatabasePageShowsACollectionFiltersItsRowsInAllColumnsOrOneAndCountsThem()
        {
            var page = new DatabaseEditorViewModel();
            Assert.Contains("MiniMaps", page.Collections);
            page.SelectedCollection = "MiniMaps";
            // With no filter set, RowCountText gives the total; once a filter is set, it gives the
            // rows shown out of the total.
            Assert.Equal("2 rows, 25 cols", page.RowCountText);
            Assert.Equal(new[] { "(All columns)", "Id", "BlockX" }, page.FilterColumns.Take(3));
            // Index 0 is "(All columns)", so index 17 is field 16, which has no name and is listed
            // as Col16.
            Assert.Equal("Col16", page.FilterColumns[17]);    // a column without a name

            // "12000" matches one row when all columns are searched, no row when only MaxX is
            // searched and one row in Radius.
            page.FilterText = "12000";
            Assert.Equal("1 of 2 rows, 25 cols", page.RowCountText);
            page.SelectedFilterColumn = "MaxX";
            Assert.Equal("0 of 2 rows, 25 cols", page.RowCountText);
            page.SelectedFilterColumn = "Radius";
            Assert.Equal("1 of 2 rows, 25 cols", page.RowCountText);
            page.ClearFilterCommand.Execute(null);
            // Clearing removes the filter, the count returns to the total, and the clear command
            // is disabled while there is no filter.
            Assert.Equal(("2 rows, 25 cols", false), (page.RowCountText, page.ClearFilterCommand.CanExecute(null)));
        }

        // The minimap reads the rows as lines and catches the I/O error of a missing collection;
        // the page says it failed.
        [Fact]
        public void ACollectionReadsAsItsRowLinesAndAMissingOneFails()
        {
            string[] lines = DataFileUtils.ReadDataFileLine("MiniMaps").ToArray();
            Assert.Equal(2, lines.Length);
            Assert.All(lines, line => Assert.Equal(25, line.Split('=').Length));
            Assert.StartsWith("2=20=18=2=", lines[1]);

            // ReadDataFileLine throws for a missing collection, while TryReadCollection and the
            // page report the failure without throwing.
            Assert.Throws<FileNotFoundException>(() => DataFileUtils.ReadDataFileLine("NoSuchCollection"));
            Assert.False(DataFileUtils.TryReadCollection("NoSuchCollection", out _, out _));
            var page = new DatabaseEditorViewModel { SelectedCollection = "NoSuchCollection" };
            Assert.Equal(("Failed to load collection.", null), (page.StatusText, page.TableView));
        }
    }
}
