// Stand-in for the DI API library (SAPbobsCOM), a Windows COM library that can't be had here.
// It holds only what GoodsReceiptPO calls. The company database is the XML file named after
// CompanyDB in the program's own folder (DEMO.xml is the sample).
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SAPbobsCOM
{
    public enum BoObjectTypes { oItems, oPurchaseDeliveryNotes, oPurchaseOrders = 22 }

    public enum BoYesNoEnum { tNO, tYES }

    public enum BoDataServerTypes
    {
        dst_HANADB, dst_MSSQL2008, dst_MSSQL2012, dst_MSSQL2014, dst_MSSQL2016, dst_MSSQL2017, dst_MSSQL2019
    }

    public class Company
    {
        // Kept as given; the stand-in checks only CompanyDB, UserName and Password.
        public string Server, CompanyDB, UserName, Password, DbUserName, DbPassword;
        public bool UseTrusted;
        public BoDataServerTypes DbServerType;

        internal XDocument Database;
        int lastErrorCode;
        string lastErrorText = "";

        internal string FilePath => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, CompanyDB + ".xml");

        public int Connect()
        {
            if (!File.Exists(FilePath)) return Fail(-1, $"Company database '{CompanyDB}' not found");
            Database = XDocument.Load(FilePath);
            if (!Database.Root.Elements("Users").Any(u => (string)u.Attribute("UserName") == UserName
                                                       && (string)u.Attribute("Password") == Password))
            {
                Database = null;
                return Fail(-2, $"Wrong user name or password for user '{UserName}'");
            }
            return 0;
        }

        public void Disconnect() => Database = null;

        internal int Fail(int code, string text)
        {
            lastErrorCode = code;
            lastErrorText = text;
            return code;
        }

        public void GetLastError(out int errCode, out string errMsg)
        {
            errCode = lastErrorCode;
            errMsg = lastErrorText;
        }

        public string GetLastErrorDescription() => lastErrorText;

        public object GetBusinessObject(BoObjectTypes type)
        {
            var businessObject = type == BoObjectTypes.oItems ? (BusinessObject)new Items() : new Documents();
            businessObject.Company = this;
            // The table of oPurchaseOrders is the element PurchaseOrders, and so on.
            businessObject.Table = type.ToString().Substring(1);
            return businessObject;
        }
    }
}
