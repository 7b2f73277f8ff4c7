/*
 * Checks two extension methods. A bound DataGridView is saved to an .xlsx file and read back into
 * a DataTable, which must keep only the visible columns, named by their header text, with the row
 * values in order. A decimal rendered for SQL must use a dot whatever the thread culture is. Each
 * test undoes its side effect in a finally block.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SPZCommons.Vypocty;
using Xunit;

namespace SPZ.Tests
{
    // Job 20: a grid's table to XLSX and back, as SPZCommons' library calls do it (WinForms under Mono,
    // with the display of run.sh's Xvfb).
    public class TableTests
    {
        [Fact]
        public void GridToXlsxAndBackGivesTheVisibleColumnsUnderTheirHeaderTextWithTheRows()
        {
            var table = new DataTable();
            table.Columns.Add("plate");
            table.Columns.Add("hidden");
            table.Columns.Add("name");
            table.Rows.Add("BA123CD", "x", "Jan");
            table.Rows.Add("KE456EF", "y", "Eva");
            // The grid gets a BindingContext so it can bind and create its columns without a
            // parent form.
            var grid = new DataGridView { BindingContext = new BindingContext(), DataSource = table };
            grid.Columns["hidden"].Visible = false;
            grid.Columns["name"].HeaderText = "Meno";
            string path = Path.Combine(Path.GetTempPath(), Db.Unique("grid") + ".xlsx");
            try
            {
                Assert.True(grid.toCSV(path, true));
                DataTable back = new DataTable().fromXLSX(path);
                // The hidden column is dropped and name comes back under its header text Meno.
                Assert.Equal(new[] { "plate", "Meno" }, back.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
                // Two rows times two visible columns flatten to four values in row order.
                Assert.Equal(new object[] { "BA123CD", "Jan", "KE456EF", "Eva" }, back.Rows.Cast<DataRow>().SelectMany(r => r.ItemArray));
            }
            finally
            {
                // The temporary file is removed even when an assertion fails.
                File.Delete(path);
            }
        }

        [Fact]
        public void ToSQLStringWritesADecimalWithADotUnderACultureOfDecimalComma()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // The sk-SK culture uses a decimal comma, so culture-sensitive formatting would give
            // 12,5.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("sk-SK");
            try
            {
                Assert.Equal("12.5", 12.5m.ToSQLString());
            }
            finally
            {
                // The original culture is restored so later tests on this thread see the usual
                // formatting.
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
