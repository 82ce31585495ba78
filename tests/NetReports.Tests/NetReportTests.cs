using System;
using System.IO;
using TALVETEC.netreports;
using Xunit;

namespace NetReports.Tests
{
    public class NetReportTests : IDisposable
    {
        private readonly string m_dir = Directory.CreateTempSubdirectory("netreports").FullName;

        public void Dispose()
        {
            Directory.Delete(m_dir, true);
        }

        /// <summary>
        /// Writes a reports list with one report "R" whose description has one table, and returns
        /// the list's path. The template's type, file and initstring come from the test.
        /// </summary>
        private string WriteReportsList(string templateType, string templateFile, string initstring = "")
        {
            string description = Path.Combine(m_dir, "description.xml");
            File.WriteAllText(description,
                "<report><table name=\"T\" SQL=\"SELECT 1 AS a\"><field label=\"a\"/></table></report>");
            string list = Path.Combine(m_dir, "reports.xml");
            File.WriteAllText(list,
                "<reports><provider><initstring>" + initstring + "</initstring></provider>"
                + "<report ID=\"R\" location=\"" + description + "\">"
                + "<template ID=\"T\" type=\"" + templateType + "\" location=\"" + templateFile + "\"/>"
                + "</report></reports>");
            return list;
        }

        [Fact]
        public void SetReportWithUnknownIdThrows()
        {
            using (NetReport report = new NetReport(WriteReportsList("Excel", "template.xlsx")))
            {
                Exception e = Assert.Throws<Exception>(() => report.SetReport("unknown"));
                Assert.Equal("Error receiving report", e.Message);
            }
        }

        [Fact]
        public void GenerateOnTemplateThatIsNotExcelReturnsFalseAndCreatesNoFolder()
        {
            using (NetReport report = new NetReport(WriteReportsList("Word", "template.docx")))
            {
                report.SetDefaultInitstring();
                report.SetReport("R");
                string folder = Path.Combine(m_dir, "out");
                Assert.False(report.Generate("T", ref folder));
                Assert.False(Directory.Exists(folder));
            }
        }

        [Fact]
        public void GenerateWithUnknownTemplateIdThrows()
        {
            using (NetReport report = new NetReport(WriteReportsList("Excel", "template.xlsx")))
            {
                report.SetReport("R");
                string folder = Path.Combine(m_dir, "out");
                Exception e = Assert.Throws<Exception>(() => report.Generate("unknown", ref folder));
                Assert.Equal("Error receiving template", e.Message);
            }
        }

        [Fact]
        public void ResetStateMakesGenerateFailAsBeforeSetReport()
        {
            using (NetReport report = new NetReport(WriteReportsList("Word", "template.docx")))
            {
                report.SetReport("R");
                report.ResetState();
                string folder = Path.Combine(m_dir, "out");
                Exception e = Assert.Throws<Exception>(() => report.Generate("T", ref folder));
                Assert.Equal("Error receiving report", e.Message);
            }
        }
    }
}
