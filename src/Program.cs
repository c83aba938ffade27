/*
 * Reads connection settings and a purchase order key from the application configuration, connects
 * to a company through SAPbobsCOM, and creates one goods receipt PO from that order's open lines.
 * Main connects first and passes the live Company to CreateGoodsReceiptPO. That method loads the
 * order and walks its lines, filling receipt lines with base references, batch or serial data and
 * an optional bin allocation. It then adds the document in a single call. Errors thrown by either
 * step are printed by Main, and the connection is closed afterwards.
 */
using System;
using SAPbobsCOM;
using System.Configuration;
using System.Diagnostics;

namespace GoodsReceiptPO
{
    public class Program
    {
        /// <summary>
        /// Each setting is read once, when the class is first used. A missing key gives null, so
        /// ServerType and PurchaseOrderEntry then throw later, while a null BinLocationAbsEntry
        /// just skips bin allocation.
        /// </summary>
        static string ServerType = ConfigurationManager.AppSettings["ServerType"];
        static string ServerName = ConfigurationManager.AppSettings["ServerName"];
        static string DatabaseName = ConfigurationManager.AppSettings["DatabaseName"];
        static string DatabaseUserName = ConfigurationManager.AppSettings["DatabaseUserName"];
        static string DatabasePassword = ConfigurationManager.AppSettings["DatabasePassword"];
        static string SapUserName = ConfigurationManager.AppSettings["SapUserName"];
        static string SapPassword = ConfigurationManager.AppSettings["SapPassword"];
        static string PurchaseOrderEntry = ConfigurationManager.AppSettings["PurchaseOrderEntry"];
        static string BinLocationAbsEntry = ConfigurationManager.AppSettings["BinLocationAbsEntry"];

        private static void Main(string[] args)
        {
            // company stays null if connecting throws, so the null-conditional Disconnect below
            // skips it. Disconnect sits after the catch, so it runs whether or not the receipt
            // step fails.
            Company company = null;
            try
            {
                Console.WriteLine(" Connecting to company...");
                company = ConnectToCompany();
                Console.WriteLine();

                Console.WriteLine("   Creating Goods Receipt PO... ");
                CreateGoodsReceiptPO(company);
                Console.WriteLine();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"   Error: {ex.Message}");
            }
            company?.Disconnect();

            // Waits for a key so the printed result stays visible before the program exits.
            Console.ReadKey();
            Console.WriteLine();
            Console.Write(" Exiting... ");
        }

        private static void CreateGoodsReceiptPO(Company company)
        {
            int docEntry;
            if (!int.TryParse(PurchaseOrderEntry, out docEntry))
            {
                throw new Exception($"Invalid PurchaseOrderEntry '{PurchaseOrderEntry}' in app.config");
            }

            Documents poDoc = (Documents)company.GetBusinessObject(BoObjectTypes.oPurchaseOrders);
            if (!poDoc.GetByKey(docEntry))
            {
                throw new Exception($"Purchase order '{docEntry}' not found");
            }

            // The receipt copies the order's vendor in its header, and each line points back to
            // the order through BaseType, BaseEntry and BaseLine.
            Documents oDoc = (Documents)company.GetBusinessObject(BoObjectTypes.oPurchaseDeliveryNotes);
            oDoc.CardCode = poDoc.CardCode;
            oDoc.CardName = poDoc.CardName;

            // Counts the order lines copied into the receipt; the count is printed only on
            // success.
            int created = 0;
            for (int i=0; i< poDoc.Lines.Count; i++)
            {
                poDoc.Lines.SetCurrentLine(i);

                if (poDoc.Lines.Quantity == 0) continue;

                // The item master is loaded for every line to choose between batch handling,
                // serial handling or neither.
                Items oItem = (Items)company.GetBusinessObject(BoObjectTypes.oItems);
                oItem.GetByKey(poDoc.Lines.ItemCode);

                double uomQty = poDoc.Lines.UnitsOfMeasurment;
                // Serial items whose unit of measure quantity is not 1 are skipped before the
                // status check, so they never abort the run. The serial and bin loops below
                // therefore only see quantity 1 per unit.
                if(oItem.ManageSerialNumbers==BoYesNoEnum.tYES && uomQty!=1)
                    continue;

                // A line that reaches this check and is not open throws before Add, so nothing is
                // saved for any line.
                if (poDoc.Lines.LineStatus != 0)
                {
                    throw new Exception($"Line status must be open for all lines 'line: {poDoc.Lines.LineNum}'");
                }

                // The Lines collection starts with one empty line whose Quantity stays 0 until it
                // is set at the end of this loop. The first kept order line fills that line, and
                // each later one appends a new line first.
                if (oDoc.Lines.Quantity != 0) oDoc.Lines.Add();
                oDoc.Lines.BaseType = (int)BoObjectTypes.oPurchaseOrders;
                oDoc.Lines.BaseEntry = poDoc.Lines.DocEntry;
                oDoc.Lines.BaseLine = poDoc.Lines.LineNum;
                oDoc.Lines.ItemCode = poDoc.Lines.ItemCode;
                oDoc.Lines.WarehouseCode = poDoc.Lines.WarehouseCode;

                // Every batch line gets the same fixed batch number, with one batch entry per
                // line.
                if (oItem.ManageBatchNumbers == BoYesNoEnum.tYES)
                {
                    // manage batch item
                    oDoc.Lines.BatchNumbers.BatchNumber = "B1";
                    // Batch quantity is in inventory units. For example, 5 still open at 12 per unit
                    // gives 60.
                    oDoc.Lines.BatchNumbers.Quantity = poDoc.Lines.RemainingOpenQuantity * uomQty;
                }
                else
                if (oItem.ManageSerialNumbers==BoYesNoEnum.tYES)
                {
                    // manage serial items

                    for (int j=0; j<poDoc.Lines.RemainingOpenQuantity; j++)
                    {
                        // The same reuse-then-Add pattern as for lines applies here. The integer j
                        // is compared with the open quantity, so 3 open units give j = 0, 1, 2 and
                        // three serial entries.
                        if (oDoc.Lines.SerialNumbers.Quantity > 0) oDoc.Lines.SerialNumbers.Add();
                        // Built from the order key, the 1-based loop index (not LineNum) and the
                        // unit number. For example, order 15, third line, second unit gives
                        // "O15L3S2".
                        oDoc.Lines.SerialNumbers.InternalSerialNumber = $"O{docEntry}L{i + 1}S{j + 1}";
                        oDoc.Lines.SerialNumbers.Quantity = uomQty;
                    }
                }

                // bin location
                if (!string.IsNullOrEmpty(BinLocationAbsEntry))
                {
                    int binAbsEntry;
                    // A value that is not a number, or is not positive, silently skips bin
                    // allocation.
                    if (int.TryParse(BinLocationAbsEntry, out binAbsEntry) && binAbsEntry > 0)
                    {
                        oDoc.Lines.BinAllocations.SetCurrentLine(0);

                        if (oItem.ManageSerialNumbers == BoYesNoEnum.tYES)
                        {
                            // Each serial entry gets one bin entry linked to it by index. For
                            // example, 3 serials give allocations 0, 1 and 2, each for quantity 1.
                            for (int s = 0; s < oDoc.Lines.SerialNumbers.Count; s++)
                            {
                                if (oDoc.Lines.BinAllocations.Quantity > 0) oDoc.Lines.BinAllocations.Add();

                                oDoc.Lines.BinAllocations.BinAbsEntry = binAbsEntry;
                                oDoc.Lines.BinAllocations.SerialAndBatchNumbersBaseLine = s;
                                oDoc.Lines.BinAllocations.Quantity = uomQty;
                            }
                        }
                        else
                        {
                            oDoc.Lines.BinAllocations.BinAbsEntry = binAbsEntry;
                            if (oItem.ManageBatchNumbers == BoYesNoEnum.tYES)
                            {
                                // Links the allocation to the line's single batch entry, which is
                                // at index 0.
                                oDoc.Lines.BinAllocations.SerialAndBatchNumbersBaseLine = 0;
                            }
                            // The whole open quantity goes to one bin, in inventory units like the
                            // batch quantity.
                            oDoc.Lines.BinAllocations.Quantity = poDoc.Lines.RemainingOpenQuantity * uomQty;
                        }
                    }
                }

                // The line quantity is in the order's unit, unlike the batch and bin quantities
                // above. Setting it to a non-zero value also makes the next iteration append a new
                // line.
                oDoc.Lines.Quantity = poDoc.Lines.RemainingOpenQuantity;

                created++;
            } // lines

            // The timing covers only the Add call, not building the lines.
            var sw = Stopwatch.StartNew();
            var lRetCode = oDoc.Add();
            sw.Stop();

            // A non-zero return is printed rather than thrown, so Main still disconnects normally.
            if (lRetCode != 0)
            {
                Console.WriteLine($"   Failed ({company.GetLastErrorDescription()})");
            }
            else
            {
                Console.WriteLine($"   Successfully done in {sw.ElapsedMilliseconds} ms ({created} lines)");
            }
        }

        /// <summary>
        /// Fills a Company from the settings, maps the ServerType text to a database type and
        /// connects. On failure it throws with the error code and message.
        /// </summary>
        private static Company ConnectToCompany()
        {
            var company = new Company();
            company.Server = ServerName;
            company.CompanyDB = DatabaseName;
            company.UserName = SapUserName;
            company.Password = SapPassword;
            company.UseTrusted = false;
            // Only these exact, case-sensitive strings are accepted. Any other value, including a
            // missing one, throws before a connection is attempted.
            switch (ServerType)
            {
                case "HANA":
                    company.DbServerType = BoDataServerTypes.dst_HANADB; break;
                case "SQL2008":
                    company.DbServerType = BoDataServerTypes.dst_MSSQL2008; break;
                case "SQL2012":
                    company.DbServerType = BoDataServerTypes.dst_MSSQL2012; break;
                case "SQL2014":
                    company.DbServerType = BoDataServerTypes.dst_MSSQL2014; break;
                case "SQL2016":
                    company.DbServerType = BoDataServerTypes.dst_MSSQL2016; break;
                case "SQL2017":
                    company.DbServerType = BoDataServerTypes.dst_MSSQL2017; break;
                case "SQL2019":
                    company.DbServerType = BoDataServerTypes.dst_MSSQL2019; break;
                default: throw new Exception($"Invalid ServerType '{ServerType}' in app.config");
            }
            company.DbUserName = DatabaseUserName;
            company.DbPassword = DatabasePassword;

            // Connect returns 0 on success, and any other value leads to the thrown exception.
            var lRetCode = company.Connect();
            if (lRetCode != 0)
            {
                int errorCode;
                string errMsg;
                company.GetLastError(out errorCode, out errMsg);
                throw new Exception($" Connection to company failed: {errorCode} {errMsg}");
            }

            Console.WriteLine(" Connection to company successful.");

            return company;
        }
    }
}
