//moje interne metody spoločné pre každý projekt

using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using ClosedXML.Excel;

//---------------------------------------------------------------------

namespace SPZCommons.Vypocty
{

    /// <summary>
    /// Extension helpers that build SQL literal text, format dates and times, export a DataGridView
    /// to CSV or XLSX, import CSV or XLSX into a DataTable, and serialize objects to and from XML.
    /// </summary>
    public static class sql
    {
        /// <summary>
        /// Picks the form by exact runtime type, so types such as short or byte fall through to "".
        /// null and DBNull give null, and bool gives 1 or 0. A string is single-quoted with
        /// backslashes and quotes doubled, so O'Hara\x becomes 'O''Hara\\x'. DateTime is quoted,
        /// date-only when bShort, and TimeSpan goes through ToStringHours.
        /// </summary>
        public static string ToSQLString(this object o, bool bShort = false)
        {
            if (o == null || o == DBNull.Value)
            {
                return "null";
            }
            if (o.GetType() == typeof(int) || o.GetType() == typeof(decimal))
            {
                // int and decimal use the invariant culture, so 2.5m gives "2.5" whatever the
                // current culture.
                if (Convert.ToDecimal(o) == 0)
                    return "0";
                else return Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture);
            }
            if (o.GetType() == typeof(uint))
            {
                if ((uint)o == 0)
                    return "0";
                else return o.ToString();
            }
            if (o.GetType() == typeof(ulong))
            {
                if ((ulong)o == 0)
                    return "0";
                else return o.ToString();
            }
            // double and float are formatted in the current culture, then any comma becomes a dot,
            // so 1,5 under a comma-decimal culture gives 1.5.
            if (o.GetType() == typeof(double) || o.GetType() == typeof(float))
            {
                string x = o.ToString();
                if (string.IsNullOrEmpty(x)) return "0";

                x = x.Replace(',', '.');
                return x;
            }
            if (o.GetType() == typeof(bool))
                return (bool)o ? "1" : "0";
            if (o.GetType() == typeof(string))
                return "'" + o.ToString().Replace("\\", "\\\\").Replace("'", "''") + "'";
            if (o.GetType() == typeof(long))
            {
                if ((long)o == 0)
                    return "0";
                else return o.ToString();
            }
            if (o.GetType() == typeof(DateTime))
            {
                if (bShort)
                    return "'" + ((DateTime)o).ToString("yyyy-MM-dd") + "'";
                else return "'" + ((DateTime)o).ToString("yyyy-MM-dd HH:mm:ss") + "'";
            }
            if (o.GetType() == typeof(TimeSpan))
                return "'" + ((TimeSpan)o).ToStringHours() + "'";
            return "";
        }

        /// <summary>
        /// Decodes with the process default encoding and strips trailing NUL padding, as left in
        /// fixed-length buffers. A null array ends in the catch and gives "".
        /// </summary>
        public static string ToText(this Byte[] b)
        {

            try
            {
                return System.Text.Encoding.Default.GetString(b).TrimEnd('\0');
            }
            catch (Exception ex)
            {
                Console.WriteLine(string.Format("{0} EX>>>  ", "ToText") + ex);
                return "";
            }
        }

        /// <summary>
        /// Quoted, with millisecond precision.
        /// </summary>
        public static string ToStringEdit(this DateTime o)
        {
            return "'" + o.ToString("yyyy-MM-dd HH:mm:ss.fff") + "'";
        }

        //////////////////////////
        // vrati timespan iba ak je >0
        public static string ToStringHours(this TimeSpan ts)
        {
            // Hours come from TotalHours, so days fold in: 1 day 2 h 3 min 4 s gives "26:03:04".
            // Each part is taken as an absolute value and the sign is added once, so -90 minutes
            // gives "-01:30:00".
            string strRet = String.Format("{0:00}:{1:00}:{2:00}", (int)Math.Abs(ts.TotalHours), Math.Abs(ts.Minutes), Math.Abs(ts.Seconds));
            if (ts < TimeSpan.Zero)
                strRet = "-" + strRet;

            return strRet;
        }

        /// <summary>
        /// Tests the day of the month, not of the year, so the 31st and the following 1st both give
        /// false.
        /// </summary>
        public static bool IsEven(this DateTime dt)
        {
            if ((dt.Date.Day) % 2 == 0)
                return true;
            else return false;
        }


        /// <summary>
        /// Needs DataSource to be a DataTable. First it removes from that table each column whose
        /// grid column is hidden, walking down from the last index so removals don't shift indices
        /// still to be checked. This changes the bound table itself, and it relies on grid and
        /// table columns sharing positions. With an empty path a save dialog picks the file and
        /// format; with a path given, XLSX is written straight away.
        /// </summary>
        public static bool toCSV(this DataGridView o, string path = "", bool withDGVHeaderText = false)
        {
            var dataGridView1 = o;
            try
            {
                for (int i = ((DataTable)dataGridView1.DataSource).Columns.Count - 1; i >= 0; i--)
                {
                    if (!dataGridView1.Columns[i].Visible)
                    {
                        ((DataTable)dataGridView1.DataSource).Columns.RemoveAt(i);
                    }
                    else
                    {
                        // The renamed columns carry the header texts into the XLSX export as
                        // column names.
                        if (withDGVHeaderText)
                            ((DataTable)dataGridView1.DataSource).Columns[i].ColumnName = dataGridView1.Columns[i].HeaderText;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return false;
            }

            var csv = "";
            try
            {
                // An empty grid returns false before any dialog opens.
                if (dataGridView1.Rows.Count == 0)
                {
                    return false;
                }

                SaveFileDialog sfd = new SaveFileDialog();
                sfd.Filter = "Excel Export Files (*.xlsx)|*.xlsx|CSV Files(*.csv)|*.csv";
                if (string.IsNullOrEmpty(path))
                {

                    var dialogResult = sfd.ShowDialog();
                    // The format follows the chosen name, not the filter: any name containing
                    // ".csv" takes the CSV path, and every other name gets XLSX.
                    if (sfd.FileName.Contains(".csv"))
                    {
                        StringBuilder sb = new StringBuilder();
                        string header = "";
                        for (int i = 0; i < dataGridView1.Columns.Count; i++)
                        {
                            // Every header line and data row ends with a comma. A value holding a
                            // comma, quote or line break is quoted, its quotes doubled.
                            header = header + CsvField(dataGridView1.Columns[i].DataPropertyName) + ',';
                        }
                        sb.Append(header + Environment.NewLine);
                        foreach (DataGridViewRow dr in dataGridView1.Rows)
                        {
                            // The placeholder new row of an editable grid is left out.
                            if (!dr.IsNewRow)
                            {
                                for (int i = 0; i < dr.Cells.Count; i++)
                                {
                                    sb.Append(CsvField(Convert.ToString(dr.Cells[i].Value)) + ",");
                                }
                                sb.Append(Environment.NewLine);
                            }
                        }
                        if (dialogResult == DialogResult.OK)
                        {
                            using (var streamWriter = new StreamWriter(sfd.FileName, false))
                            {
                                // WriteLine adds one more line break after the last row's own.
                                streamWriter.WriteLine(sb.ToString());
                            }
                        }
                        return true;
                    }
                    // The whole DataTable goes to a worksheet named "sheet". The file is saved
                    // only when the dialog is confirmed; otherwise control reaches the final
                    // return false.
                    using (var wb = new XLWorkbook())
                    {
                        var dataTable = (DataTable)dataGridView1.DataSource;

                        wb.Worksheets.Add(dataTable, "sheet");
                        if (dialogResult == DialogResult.OK)
                        {
                            wb.SaveAs(sfd.FileName);
                            return true;
                        }
                    }
                }
                else
                {
                    using (var wb = new XLWorkbook())
                    {
                        var dataTable = (DataTable)dataGridView1.DataSource;

                        wb.Worksheets.Add(dataTable, "sheet");
                        wb.SaveAs(path);
                        return true;
                    }
                }
                return false;

            }

            catch (Exception ex)
            {
                Logger.Log(ex, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                return false;
            }
        }

        /// <summary>
        /// Quotes a field only when needed: a,b becomes "a,b" and say "hi" becomes "say ""hi""".
        /// </summary>
        private static string CsvField(string value)
        {
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Reads a CSV through the Jet 4.0 OLE DB text driver, where the folder is the data source
        /// and the file name is the table in the SELECT. firstRowHeader picks HDR=Yes or HDR=No. A
        /// missing file or any other error gives an empty DataTable.
        /// </summary>
        public static DataTable fromCSV(this DataTable o, string path, bool firstRowHeader)
        {
            try
            {
                if (!File.Exists(path)) return new DataTable();

                string pathFull = Path.GetFullPath(path);

                string dir = System.IO.Path.GetDirectoryName(pathFull);
                string file = System.IO.Path.GetFileName(pathFull);

                const string connStrNaglavCSV = "Provider=Microsoft.Jet.OLEDB.4.0;" + "Data Source=\"" + "{0}" + "\\\";" + "Extended Properties=\"text;HDR=Yes;FMT=Delimited\"";
                const string connStrNoNaglavCSV = "Provider=Microsoft.Jet.OLEDB.4.0;" + "Data Source=\"" + "{0}" + "\\\";" + "Extended Properties=\"text;HDR=No;FMT=Delimited\"";

                string connStr = connStrNoNaglavCSV;
                if (firstRowHeader) connStr = connStrNaglavCSV;

                string sql = "SELECT * FROM [" + file + "]";

                connStr = String.Format(connStr, dir);

                System.Data.DataTable dtCSV = new System.Data.DataTable("Contacts");

                System.Data.OleDb.OleDbDataAdapter da = new System.Data.OleDb.OleDbDataAdapter(sql, connStr);

                try
                {
                    // An InvalidOperationException during Fill is ignored, so whatever rows were
                    // loaded are returned.
                    da.Fill(dtCSV);
                }
                catch (System.InvalidOperationException) { }  // bug in .net read CSV without header

                da.Dispose();

                return dtCSV;
            }
            catch (Exception ex)
            {
                Logger.Log(ex, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                return new DataTable();
            }
        }

        /// <summary>
        /// A missing file gives an empty table; otherwise the first worksheet is read by
        /// ImportExcel.
        /// </summary>
        public static DataTable fromXLSX(this DataTable o, string path)
        {
            try
            {
                if (!File.Exists(path)) return new DataTable();

                return ImportExcel(path);
            }
            catch (Exception ex)
            {
                Logger.Log(ex, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                return new DataTable();
            }

        }

        /// <summary>
        /// The first row defines the columns, from its first used cell to its last used cell, each
        /// named by its header text. Later rows fill those columns by position. Any error, such as
        /// two equal header names that DataTable rejects, gives an empty table.
        /// </summary>
        private static DataTable ImportExcel(string path)
        {
            try
            {
                using (XLWorkbook workBook = new XLWorkbook(path))
                {
                    IXLWorksheet workSheet = workBook.Worksheet(1);
                    DataTable dt = new DataTable();
                    bool firstRow = true;
                    int firstColumn = 1;
                    foreach (IXLRow row in workSheet.Rows())
                    {
                        if (firstRow)
                        {
                            // Blank header cells are kept so that every column keeps its place.
                            firstColumn = row.FirstCellUsed().Address.ColumnNumber;
                            foreach (IXLCell cell in row.Cells(firstColumn, row.LastCellUsed().Address.ColumnNumber))
                            {
                                // Each column's type is the runtime type of its header cell's
                                // value.
                                Type valueType = cell.Value.GetType();
                                dt.Columns.Add(cell.Value.ToString(), valueType);
                            }
                            firstRow = false;
                        }
                        else
                        {
                            dt.Rows.Add();
                            foreach (IXLCell cell in row.Cells())
                            {
                                // The target index is the worksheet column minus the header's
                                // first column, so with headers starting in column B a value in B
                                // lands in column 0. A cell left of that start gives a negative
                                // index, which ends in the catch.
                                dt.Rows[dt.Rows.Count - 1][cell.WorksheetColumn().ColumnNumber() - firstColumn] = cell.Value.ToString();
                            }
                        }

                    }
                    workBook.Dispose();
                    return dt;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, System.Reflection.MethodInfo.GetCurrentMethod().Name);
                return new DataTable();
            }
        }

        /// <summary>
        /// Serializes by the runtime type and passes an empty namespace map, so no xsi or xsd
        /// declarations are emitted; the XML declaration is also left out by default. On failure it
        /// returns the ToString of a new T instead of XML, not null.
        /// </summary>
        public static string SerializeObject<T>(this T toSerialize, bool omitXmlDeclaration = true, bool indent = false) where T : new()
        {
            try
            {
                XmlSerializerNamespaces ns = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });
                XmlSerializer xmlSerializer = new XmlSerializer(toSerialize.GetType());
                XmlWriterSettings xmlSettings = new XmlWriterSettings();
                xmlSettings.Indent = indent;
                xmlSettings.OmitXmlDeclaration = omitXmlDeclaration;
                xmlSettings.Encoding = System.Text.Encoding.UTF8;
                using (var stringWriter = new StringWriter())
                {
                    using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, xmlSettings))
                    {
                        xmlSerializer.Serialize(xmlWriter, toSerialize, ns);
                        return stringWriter.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return (new T()).ToString();
            }
        }

        /// <summary>
        /// Malformed XML, null text or any other failure yields a new T instead of an exception.
        /// </summary>
        public static T DeserializeToObject<T>(this string xmlText) where T : new()
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                using (var stringReader = new StringReader(xmlText))
                {
                    return (T)serializer.Deserialize(stringReader);
                }
            }
            catch (Exception)
            {
                return new T();
            }
        }

        /// <summary>
        /// Gives the same output as SerializeObject, but without the new() constraint and with
        /// exceptions passed to the caller; a null argument throws at GetType.
        /// </summary>
        public static string XmlSerializeObject<T>(T toSerialize, bool omitXmlDeclaration = true, bool indent = false)
        {
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });
            XmlSerializer xmlSerializer = new XmlSerializer(toSerialize.GetType());
            XmlWriterSettings xmlSettings = new XmlWriterSettings();
            xmlSettings.Indent = indent;
            xmlSettings.OmitXmlDeclaration = omitXmlDeclaration;
            xmlSettings.Encoding = System.Text.Encoding.UTF8;
            using (var stringWriter = new StringWriter())
            {
                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, xmlSettings))
                {
                    xmlSerializer.Serialize(xmlWriter, toSerialize, ns);
                    return stringWriter.ToString();
                }
            }
        }

        /// <summary>
        /// Deserializes by the static type T, and exceptions reach the caller.
        /// </summary>
        public static T XmlDeserializeObject<T>(string xmlText)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            using (var stringReader = new StringReader(xmlText))
            {
                return (T)serializer.Deserialize(stringReader);
            }
        }

    }
}
