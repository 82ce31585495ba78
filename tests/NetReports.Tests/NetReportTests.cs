/*
 * Runs NetReport end to end against a TdsServer that serves a SQLite file of three orders. xUnit
 * builds a new instance for each test, so each test gets its own temporary folder, database and
 * server, and Dispose tears them down. The helpers chain together: WriteReportsList writes a
 * description and a reports list that point at a template, Open loads that list and selects the
 * report, Generate saves into "out", and ReadCells reads the first sheet back. CopyTemplate edits
 * a copy of the example's template, so a test can check one layout case at a time.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Microsoft.Data.Sqlite;
using SqlServerStandIn;
using TALVETEC.netreports;
using Xunit;

namespace NetReports.Tests
{
    /// <summary>
    /// Goes through NetReport as a caller does, against the SQL Server stand-in over a SQLite file
    /// that holds three orders, the first with a null quantity. The template is the example's:
    /// a header row, the "#name(INSERT)", "#qty(INSERT)", "#amount(INSERT)" and "#created(INSERT)"
    /// markers styled General, "0", "0.00" and a date, then a total row with "Sum" in B3 and C3.
    /// </summary>
    public class NetReportTests : IDisposable
    {
        /// <summary>
        /// Ordering by created fixes the record order as Apples, Pears, Plums, which every row
        /// assertion relies on.
        /// </summary>
        private const string OrdersTable = "<table name=\"orders\" SQL=\"SELECT name, qty, amount, created FROM orders ORDER BY created\">"
            + "<field label=\"name\"/><field label=\"qty\"/><field label=\"amount\"/><field label=\"created\"/></table>";
        /// <summary>
        /// The template is looked up next to the test assembly, so it must be copied to the build
        /// output.
        /// </summary>
        private static readonly string ExampleTemplate = Path.Combine(AppContext.BaseDirectory, "orders.xlsx");

        private readonly string m_dir = Directory.CreateTempSubdirectory("netreports").FullName;
        private readonly TdsServer m_server;
        private readonly string m_initstring;

        public NetReportTests()
        {
            string database = Path.Combine(m_dir, "orders.db");
            using (SqliteConnection db = new SqliteConnection("Data Source=" + database))
            {
                db.Open();
                // Column types let SQLite keep qty as an integer and amount as a real.
                new SqliteCommand("CREATE TABLE orders (name TEXT, qty INTEGER, amount REAL, created DATETIME)", db).ExecuteNonQuery();
                // The first order's quantity is DBNull, which the tests use to check that a null
                // value clears its marker.
                object[][] orders =
                {
                    new object[] { "Apples", DBNull.Value, 2.5, "2026-03-01 10:30:00" },
                    new object[] { "Pears", 4, 1.25, "2026-03-02 00:00:00" },
                    new object[] { "Plums", 7, 3.75, "2026-03-03 12:00:00" },
                };
                foreach (object[] order in orders)
                {
                    // Each row is inserted through bound parameters, so a null quantity is stored
                    // as SQL NULL.
                    SqliteCommand insert = new SqliteCommand("INSERT INTO orders VALUES ($name, $qty, $amount, $created)", db);
                    insert.Parameters.AddWithValue("$name", order[0]);
                    insert.Parameters.AddWithValue("$qty", order[1]);
                    insert.Parameters.AddWithValue("$amount", order[2]);
                    insert.Parameters.AddWithValue("$created", order[3]);
                    insert.ExecuteNonQuery();
                }
            }
            m_server = new TdsServer(database);
            // Start's return value goes after the comma in Server, which SqlClient reads as the
            // TCP port.
            m_initstring = "Server=127.0.0.1," + m_server.Start(0) + ";User ID=test;Password=test;Encrypt=False";
        }

        public void Dispose()
        {
            m_server.Dispose();
            // The recursive delete also removes the database, the lists and every generated
            // workbook.
            Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// Writes a reports list with the report "orders", whose description holds the table, and
        /// its template "excel". Returns the list's path.
        /// </summary>
        private string WriteReportsList(string table, string templateType = "Excel", string template = null, string initstring = null)
        {
            // Both files sit at fixed paths and are overwritten on each call, so a test works with
            // one list at a time.
            string description = Path.Combine(m_dir, "description.xml");
            File.WriteAllText(description, "<report>" + table + "</report>");
            string list = Path.Combine(m_dir, "reports.xml");
            File.WriteAllText(list,
                "<reports><provider><initstring>" + (initstring ?? m_initstring) + "</initstring></provider>"
                + "<report ID=\"orders\" location=\"" + description + "\">"
                + "<template ID=\"excel\" type=\"" + templateType + "\" location=\"" + (template ?? ExampleTemplate) + "\"/>"
                + "</report></reports>");
            return list;
        }

        /// <summary>
        /// Selects the list's own initstring and then the "orders" report, which is the order that
        /// Generate needs.
        /// </summary>
        private NetReport Open(string table = OrdersTable, string template = null, string templateType = "Excel")
        {
            NetReport report = new NetReport(WriteReportsList(table, templateType, template));
            report.SetDefaultInitstring();
            report.SetReport("orders");
            return report;
        }

        private string Generate(NetReport report)
        {
            // The folder goes in by ref and comes back as the saved file's path, so callers must
            // use the returned value.
            string path = Path.Combine(m_dir, "out");
            Assert.True(report.Generate("excel", ref path));
            return path;
        }

        /// <summary>
        /// Copies the example's template under the name, changed by the action.
        /// </summary>
        private string CopyTemplate(string fileName, Action<WorkbookPart> change)
        {
            string template = Path.Combine(m_dir, fileName);
            File.Copy(ExampleTemplate, template);
            // The document is opened for editing, so the change is saved when it is disposed.
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(template, true))
            {
                change(document.WorkbookPart);
            }
            return template;
        }

        /// <summary>
        /// The first sheet's cells by reference, each shared string's text in place of its index.
        /// </summary>
        private static Dictionary<string, Cell> ReadCells(string path)
        {
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(path, false))
            {
                WorkbookPart workbook = document.WorkbookPart;
                Dictionary<string, Cell> cells = new Dictionary<string, Cell>();
                foreach (Cell saved in workbook.WorksheetParts.First().Worksheet.Descendants<Cell>())
                {
                    // Changing a clone leaves the file untouched, and the clone can still be read
                    // after the document closes.
                    Cell cell = (Cell)saved.CloneNode(true);
                    if (cell.DataType != null && cell.DataType.Value == CellValues.SharedString)
                    {
                        // A shared string cell holds an index into the shared string table, not
                        // the text itself.
                        int index = int.Parse(cell.CellValue.Text);
                        cell.CellValue.Text = workbook.SharedStringTablePart.SharedStringTable.Elements<SharedStringItem>().ElementAt(index).InnerText;
                    }
                    cells[cell.CellReference.Value] = cell;
                }
                return cells;
            }
        }

        private static string[] Texts(Dictionary<string, Cell> cells, params string[] references)
        {
            // A cell without a value gives null, and a reference that is not in the sheet throws
            // KeyNotFoundException.
            return references.Select(r => cells[r].CellValue?.Text).ToArray();
        }

        [Fact]
        public void SetReportWithUnknownIdThrows()
        {
            using (NetReport report = new NetReport(WriteReportsList(OrdersTable)))
            {
                // Assert.Throws matches the exact type, so this also shows the code throws a plain
                // Exception.
                Exception e = Assert.Throws<Exception>(() => report.SetReport("unknown"));
                Assert.Equal("Error receiving report", e.Message);
            }
        }

        [Fact]
        public void GenerateOnTemplateThatIsNotExcelReturnsFalseAndCreatesNoFolder()
        {
            using (NetReport report = Open(templateType: "Word"))
            {
                string folder = Path.Combine(m_dir, "out");
                // A template whose type is not Excel makes Generate return false before it creates
                // the output folder.
                Assert.False(report.Generate("excel", ref folder));
                Assert.False(Directory.Exists(folder));
            }
        }

        [Fact]
        public void GenerateWithUnknownTemplateIdThrows()
        {
            using (NetReport report = Open())
            {
                string folder = Path.Combine(m_dir, "out");
                Exception e = Assert.Throws<Exception>(() => report.Generate("unknown", ref folder));
                Assert.Equal("Error receiving template", e.Message);
            }
        }

        [Fact]
        public void ResetStateMakesGenerateFailAsBeforeSetReport()
        {
            using (NetReport report = Open())
            {
                report.ResetState();
                string folder = Path.Combine(m_dir, "out");
                // After ResetState no report is selected, so Generate fails with the same message
                // as a report that was never set.
                Exception e = Assert.Throws<Exception>(() => report.Generate("excel", ref folder));
                Assert.Equal("Error receiving report", e.Message);
            }
        }

        [Fact]
        public void GenerateWritesEachRecordAtTheInsertMarkersAndSumsTheWrittenRows()
        {
            using (NetReport report = Open())
            {
                string path = Generate(report);

                Assert.Equal(Path.Combine(m_dir, "out", "orders.xlsx"), path);
                Dictionary<string, Cell> cells = ReadCells(path);
                // The three records fill rows 2 to 4, so the total row moves from row 3 to row 5.
                Assert.Equal(new[] { "Apples", "Pears", "Plums", "Total" }, Texts(cells, "A2", "A3", "A4", "A5"));
                Assert.Equal(CellValues.String, cells["A2"].DataType.Value);
                // The null quantity of the first record cleared its marker.
                Assert.Equal(new[] { "", "4", "7" }, Texts(cells, "B2", "B3", "B4"));
                Assert.Equal(new[] { "2.5", "1.25", "3.75" }, Texts(cells, "C2", "C3", "C4"));
                Assert.Null(cells["C2"].DataType);
                // The date is stored as an OLE Automation serial number and has no data type, just
                // like the numbers.
                Assert.Equal(new DateTime(2026, 3, 1, 10, 30, 0).ToOADate(), double.Parse(cells["D2"].CellValue.Text, CultureInfo.InvariantCulture));
                Assert.Null(cells["D2"].DataType);
                // After the move, each total formula covers exactly the three written rows.
                Assert.Equal("SUM(B2:B4)", cells["B5"].CellFormula.Text);
                Assert.Equal("SUM(C2:C4)", cells["C5"].CellFormula.Text);
            }
        }

        [Fact]
        public void GenerateWhenNoQueryReturnsRowsSavesTheCopyWithItsMarkers()
        {
            // No row has a quantity above 100, so the query returns nothing.
            using (NetReport report = Open(OrdersTable.Replace("FROM orders", "FROM orders WHERE qty > 100")))
            {
                Assert.Equal("#name(INSERT)", ReadCells(Generate(report))["A2"].CellValue.Text);
            }
        }

        [Fact]
        public void InsertedRowKeepsItsCellsInColumnOrderPastColumnZ()
        {
            // Adds an empty cell AA2 to the marker row, the second row of the sheet.
            string template = CopyTemplate("wide.xlsx", workbook => workbook.WorksheetParts.First().Worksheet.Descendants<Row>().ElementAt(1).AppendChild(new Cell { CellReference = "AA2" }));
            using (NetReport report = Open(OrdersTable, template))
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(Generate(report), false))
            {
                Row row = document.WorkbookPart.WorksheetParts.First().Worksheet.Descendants<Row>().First(r => r.RowIndex.Value == 3);
                // A plain string sort would put AA3 before B3, so this checks that columns are
                // ordered by their letters.
                Assert.Equal(new[] { "A3", "B3", "C3", "D3", "AA3" }, row.Elements<Cell>().Select(c => c.CellReference.Value));
            }
        }

        [Fact]
        public void GenerateTakesAChainEntryWithoutSheetIdForTheSheetBeforeIt()
        {
            // A spreadsheet program writes i only where the sheet changes.
            string template = CopyTemplate("chain.xlsx", workbook => workbook.CalculationChainPart.CalculationChain.Elements<CalculationCell>().Last().SheetId = null);
            using (NetReport report = Open(OrdersTable, template))
            {
                Dictionary<string, Cell> cells = ReadCells(Generate(report));

                // The sums still cover the written rows, so the entry was matched to the right
                // sheet.
                Assert.Equal("SUM(B2:B4)", cells["B5"].CellFormula.Text);
                Assert.Equal("SUM(C2:C4)", cells["C5"].CellFormula.Text);
            }
        }

        [Fact]
        public void GenerateSkipsACommentAmongTheFields()
        {
            // The XML comment sits among the fields, and qty still reaches column B only if the
            // comment is skipped when fields are counted.
            using (NetReport report = Open(OrdersTable.Replace("<field label=\"qty\"/>", "<!-- quantity --><field label=\"qty\"/>")))
            {
                Assert.Equal(new[] { "Pears", "4" }, Texts(ReadCells(Generate(report)), "A3", "B3"));
            }
        }

        [Fact]
        public void SetDefaultInitstringTakesTheListsStringAndSetInitstringOverridesIt()
        {
            // Binding to port 0 and stopping at once gives a port with nothing listening on it.
            TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            // Connect Timeout=2 keeps the expected failed connection short.
            string list = WriteReportsList(OrdersTable, initstring: "Server=127.0.0.1," + port + ";User ID=test;Password=test;Encrypt=False;Connect Timeout=2");
            using (NetReport report = new NetReport(list))
            {
                // SetReport comes before SetDefaultInitstring here, so this also checks that the
                // two calls can run in either order.
                report.SetReport("orders");
                report.SetDefaultInitstring();
                string folder = Path.Combine(m_dir, "out");
                Assert.Throws<SqlException>(() => report.Generate("excel", ref folder));

                report.SetInitstring(m_initstring);
                Assert.Equal("Apples", ReadCells(Generate(report))["A2"].CellValue.Text);
            }
        }

        [Fact]
        public void SecondGenerateIntoTheSameFolderSavesUnderTheNextName()
        {
            using (NetReport report = Open())
            {
                string first = Generate(report);
                // The first file's bytes are kept to prove that the second run does not overwrite
                // it.
                byte[] saved = File.ReadAllBytes(first);

                // The second run into the same folder puts a counter before the extension.
                Assert.Equal(Path.Combine(m_dir, "out", "orders1.xlsx"), Generate(report));
                Assert.Equal(saved, File.ReadAllBytes(first));
            }
        }

        [Fact]
        public void SecondGenerateOfATemplateWithoutExtensionPutsTheCounterAtTheEnd()
        {
            // The copy is saved under a name with no extension, and the action leaves it
            // unchanged.
            using (NetReport report = Open(OrdersTable, CopyTemplate("orders", workbook => { })))
            {
                Generate(report);

                // With no extension, the counter is appended to the end of the name.
                Assert.Equal(Path.Combine(m_dir, "out", "orders1"), Generate(report));
            }
        }

        [Fact]
        public void PlainMarkerWritesDownwardsWithoutPushingAndWinsOverInsertMarker()
        {
            string template = CopyTemplate("plain.xlsx", workbook =>
            {
                // Turns the created marker into a plain "#qty" marker and the amount marker into
                // "#missing", which the query has no column for.
                foreach (Text text in workbook.SharedStringTablePart.SharedStringTable.Descendants<Text>())
                    text.Text = text.Text.Replace("#created(INSERT)", "#qty").Replace("#amount(INSERT)", "#missing");
            });
            // The query returns only qty, so the missing field has no value to write.
            string table = "<table name=\"orders\" SQL=\"SELECT qty FROM orders ORDER BY created\"><field label=\"qty\"/><field label=\"missing\"/></table>";
            using (NetReport report = Open(table, template))
            {
                Dictionary<string, Cell> cells = ReadCells(Generate(report));

                // The plain marker writes down column D from row 2, and the null first quantity
                // leaves D2 empty.
                Assert.Equal(new[] { "", "4", "7" }, Texts(cells, "D2", "D3", "D4"));
                // The insert marker in B2 stays as it was, #missing is kept, and the total stays
                // in row 3 because nothing pushed rows down.
                Assert.Equal(new[] { "#qty(INSERT)", "#missing", "Total" }, Texts(cells, "B2", "C2", "A3"));
            }
        }
    }
}
