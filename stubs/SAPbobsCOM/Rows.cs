// Stand-in for the DI API library's business objects and their rows: only what GoodsReceiptPO
// calls. A row keeps each value under the name of the property that sets it, and the database
// file holds it under that same name.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace SAPbobsCOM
{
    public class Row
    {
        internal readonly List<Dictionary<string, object>> All = new List<Dictionary<string, object>>();
        internal Dictionary<string, object> Current;

        internal Row() { NewRow(); }

        internal virtual void NewRow() => All.Add(Current = new Dictionary<string, object>());

        protected T Get<T>([CallerMemberName] string name = null)
        {
            object value;
            if (!Current.TryGetValue(name, out value)) return default(T);
            var text = value as string;
            if (text == null || typeof(T) == typeof(string)) return (T)value;
            // Values loaded from the database file are text.
            return (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), text)
                                        : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
        }

        protected void Set(object value, [CallerMemberName] string name = null) => Current[name] = value;

        internal void Load(XElement element)
        {
            foreach (var attribute in element.Attributes()) Current[attribute.Name.LocalName] = attribute.Value;
        }

        // Rows that hold no value of their own are left out.
        internal IEnumerable<XElement> ToXml(string name) =>
            All.Where(row => row.Values.Any(value => value != null && !(value is Row)))
               .Select(row => new XElement(name, row.Select(pair =>
                   pair.Value is Row rows ? rows.ToXml(pair.Key)
                   : pair.Value == null ? null : (object)new XAttribute(pair.Key, pair.Value))));
    }

    public class Rows : Row
    {
        public int Count => All.Count;

        public void SetCurrentLine(int lineNum) => Current = All[lineNum];

        // Appends an empty row and makes it the current one.
        public void Add() => NewRow();
    }

    public class BusinessObject : Row
    {
        internal Company Company;
        internal string Table;

        internal XElement Find(string key, object value) =>
            Company.Database.Root.Elements(Table).FirstOrDefault(e => (string)e.Attribute(key) == value.ToString());
    }

    public class Items : BusinessObject
    {
        public BoYesNoEnum ManageBatchNumbers => Get<BoYesNoEnum>();
        public BoYesNoEnum ManageSerialNumbers => Get<BoYesNoEnum>();

        public bool GetByKey(string itemCode)
        {
            var item = Find("ItemCode", itemCode);
            if (item != null) Load(item);
            return item != null;
        }
    }

    public class Documents : BusinessObject
    {
        public Documents() { Current["Lines"] = new DocumentLines(); }

        public string CardCode { get => Get<string>(); set => Set(value); }
        public string CardName { get => Get<string>(); set => Set(value); }
        public DocumentLines Lines => Get<DocumentLines>();

        public bool GetByKey(int docEntry)
        {
            var document = Find("DocEntry", docEntry);
            if (document == null) return false;
            Load(document);
            Lines.All.Clear();
            foreach (var line in document.Elements("Lines"))
            {
                Lines.Add();
                Lines.Load(line);
                Lines.Current["DocEntry"] = docEntry;
            }
            return true;
        }

        // Writes the document with the next free DocEntry into the database file.
        public int Add()
        {
            object quantity;
            // The only check this stub makes before writing is for a line with a positive
            // quantity. The real DI API also validates the document against the company database,
            // for example its business partner.
            if (!Lines.All.Any(line => line.TryGetValue("Quantity", out quantity) && Convert.ToDouble(quantity) > 0))
                return Company.Fail(-3, "The document has no line with a quantity");
            var root = Company.Database.Root;
            Current["DocEntry"] = root.Elements(Table).Select(e => (int)e.Attribute("DocEntry")).DefaultIfEmpty().Max() + 1;
            root.Add(ToXml(Table));
            Company.Database.Save(Company.FilePath);
            return 0;
        }
    }

    public class DocumentLines : Rows
    {
        // A new line holds one empty batch row, serial row and bin row.
        internal override void NewRow()
        {
            base.NewRow();
            Current["BatchNumbers"] = new BatchNumbers();
            Current["SerialNumbers"] = new SerialNumbers();
            Current["BinAllocations"] = new BinAllocations();
        }

        public int LineNum => Get<int>();
        public int DocEntry => Get<int>();
        /// <summary>
        /// LineStatus is an int here, whereas the real DocumentLines.LineStatus is the BoStatus
        /// enumeration.
        /// </summary>
        public int LineStatus => Get<int>();
        public double UnitsOfMeasurment => Get<double>();
        public double RemainingOpenQuantity => Get<double>();
        public int BaseType { get => Get<int>(); set => Set(value); }
        public int BaseEntry { get => Get<int>(); set => Set(value); }
        public int BaseLine { get => Get<int>(); set => Set(value); }
        public string ItemCode { get => Get<string>(); set => Set(value); }
        public string WarehouseCode { get => Get<string>(); set => Set(value); }
        public double Quantity { get => Get<double>(); set => Set(value); }
        public BatchNumbers BatchNumbers => Get<BatchNumbers>();
        public SerialNumbers SerialNumbers => Get<SerialNumbers>();
        public BinAllocations BinAllocations => Get<BinAllocations>();
    }

    /// <summary>
    /// This stub derives from Row, not Rows, so it has no Add, Count or SetCurrentLine and each
    /// line holds a single batch. The real BatchNumbers is a collection with those members.
    /// </summary>
    public class BatchNumbers : Row
    {
        public string BatchNumber { get => Get<string>(); set => Set(value); }
        public double Quantity { get => Get<double>(); set => Set(value); }
    }

    public class SerialNumbers : Rows
    {
        public string InternalSerialNumber { get => Get<string>(); set => Set(value); }
        public double Quantity { get => Get<double>(); set => Set(value); }
    }

    public class BinAllocations : Rows
    {
        public int BinAbsEntry { get => Get<int>(); set => Set(value); }
        public int SerialAndBatchNumbersBaseLine { get => Get<int>(); set => Set(value); }
        public double Quantity { get => Get<double>(); set => Set(value); }
    }
}
