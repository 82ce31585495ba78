using System;
using TALVETEC.netreports;

namespace Example
{
    /// <summary>
    /// Builds the "orders" report into the folder "out". Start the SQL Server stand-in first
    /// (see the README); the paths in reports.xml are relative to this folder.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            using (NetReport report = new NetReport("reports.xml"))
            {
                report.SetDefaultInitstring();
                report.SetReport("orders");
                string path = "out";
                report.Generate("excel", ref path);
                Console.WriteLine(path);
            }
        }
    }
}
