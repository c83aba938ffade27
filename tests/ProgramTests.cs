/*
 * Runs the built program end to end against a fresh copy of the sample database, then checks what
 * it printed and the purchase delivery note it wrote. Each test calls Run, which edits one setting
 * in the copied config, runs the program under Mono in a temporary folder and reads back the first
 * PurchaseDeliveryNotes element. A null receipt means the program added no document.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace GoodsReceiptPO.Tests
{
    public class ProgramTests
    {
        // Copies the built program, its settings and the shipped sample database into a fresh folder,
        // changes one setting there, runs it under Mono and returns what it printed and the
        // receipt it wrote, if any.
        static (string Output, XElement Receipt) Run(string key = null, string value = null)
        {
            var built = new DirectoryInfo(AppContext.BaseDirectory);
            // Four levels up from the test output folder is the repository root. The name of the
            // folder above the test output picks the matching net48 output folder of the program
            // under src/bin.
            var root = Path.Combine(built.FullName, "../../../..");
            var dir = Directory.CreateTempSubdirectory().FullName;
            foreach (var file in Directory.GetFiles(Path.Combine(root, "src/bin", built.Parent.Name, "net48")))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            // The shipped sample, not the output's copy, which earlier runs may have written to.
            File.Copy(Path.Combine(root, "stubs/SAPbobsCOM/DEMO.xml"), Path.Combine(dir, "DEMO.xml"), true);
            var configFile = Path.Combine(dir, "GoodsReceiptPO.exe.config");
            var config = XDocument.Load(configFile);
            // If no add element has the given key, as in a call with no arguments, nothing is
            // changed and the config is saved as it was. Two elements with the same key would make
            // SingleOrDefault throw.
            config.Descendants("add").SingleOrDefault(a => (string)a.Attribute("key") == key)?.SetAttributeValue("value", value);
            config.Save(configFile);
            var start = new ProcessStartInfo("mono", "GoodsReceiptPO.exe")
                { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            using var process = Process.Start(start);
            // Output is read to the end before WaitForExit, so the child cannot block on a full
            // output pipe while the test waits for it to exit.
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Element gives null when the file has no PurchaseDeliveryNotes. The tests that expect
            // no receipt depend on the shipped sample having none.
            var receipt = XDocument.Load(Path.Combine(dir, "DEMO.xml")).Root.Element("PurchaseDeliveryNotes");
            Directory.Delete(dir, true);
            return (output, receipt);
        }

        /// <summary>
        /// Flattens an element and all its descendants, in document order, into space-separated
        /// "Name:attr=value,..." parts. For example, a line with one bin row gives
        /// "Lines:...,Quantity=10 BinAllocations:BinAbsEntry=1,Quantity=10".
        /// </summary>
        static string Describe(XElement element) => string.Join(" ",
            element.DescendantsAndSelf().Select(e => e.Name + ":" + string.Join(",", e.Attributes().Select(a => a.Name + "=" + a.Value))));

        [Fact]
        public void ReceiptJobCopiesTheOpenLinesOfOrder1WithBatchSerialAndBinRows()
        {
            var (output, receipt) = Run();

            Assert.Contains("Connection to company successful.", output);
            // Three lines is the number of open lines of order 1 that the default settings
            // receive.
            Assert.Matches(@"Successfully done in \d+ ms \(3 lines\)", output);
            Assert.Equal("V1000", (string)receipt.Attribute("CardCode"));
            // Lines 1 and 2 of order 1 are partly received: only what is still open is received.
            Assert.Equal(new[]
            {
                "Lines:BaseType=22,BaseEntry=1,BaseLine=0,ItemCode=A100,WarehouseCode=01,Quantity=10 "
                + "BinAllocations:BinAbsEntry=1,Quantity=10",
                "Lines:BaseType=22,BaseEntry=1,BaseLine=1,ItemCode=B200,WarehouseCode=01,Quantity=3 "
                + "BatchNumbers:BatchNumber=B1,Quantity=36 "
                + "BinAllocations:BinAbsEntry=1,SerialAndBatchNumbersBaseLine=0,Quantity=36",
                "Lines:BaseType=22,BaseEntry=1,BaseLine=2,ItemCode=S300,WarehouseCode=01,Quantity=2 "
                + "SerialNumbers:InternalSerialNumber=O1L3S1,Quantity=1 "
                + "SerialNumbers:InternalSerialNumber=O1L3S2,Quantity=1 "
                + "BinAllocations:BinAbsEntry=1,SerialAndBatchNumbersBaseLine=0,Quantity=1 "
                + "BinAllocations:BinAbsEntry=1,SerialAndBatchNumbersBaseLine=1,Quantity=1",
            }, receipt.Elements("Lines").Select(Describe));
        }

        [Theory]
        [InlineData("ServerType", "SQL2000", "Error: Invalid ServerType 'SQL2000' in app.config")]
        [InlineData("SapPassword", "wrong", "Error:  Connection to company failed: -2 Wrong user name or password for user 'manager'")]
        public void ConnectErrorsStopBeforeAnyReceipt(string key, string value, string error)
        {
            // Each case breaks the connection step, and the null receipt shows that the database
            // file got no delivery note.
            var (output, receipt) = Run(key, value);

            Assert.Contains(error, output);
            Assert.Null(receipt);
        }

        [Theory]
        [InlineData("PurchaseOrderEntry", "abc", "Error: Invalid PurchaseOrderEntry 'abc' in app.config", false)]
        [InlineData("PurchaseOrderEntry", "2", "Error: Line status must be open for all lines 'line: 1'", false)]
        [InlineData("PurchaseOrderEntry", "99", "Error: Purchase order '99' not found", false)]
        [InlineData("BinLocationAbsEntry", "x", "(3 lines)", true)]
        public void OrderRules(string key, string value, string expected, bool written)
        {
            var (output, receipt) = Run(key, value);

            Assert.Contains(expected, output);
            Assert.Equal(written, receipt != null);
            // Checked in every case. The last case sets a bin entry that cannot be read, yet a
            // receipt is still written with no bin rows. When there is no receipt, the ?? gives an
            // empty sequence, so the assertion still holds.
            Assert.Empty(receipt?.Descendants("BinAllocations") ?? Enumerable.Empty<XElement>());
        }
    }
}
