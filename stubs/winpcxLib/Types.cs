// Stand-in for the request, response and item types of the PCX loyalty control (winpcxLib), which
// can't be had here; WinPCXCtrl does the work. Amounts are kopecks, as strings, except
// ChequeItem.Amount: an int, the same value as a string through winpcxChequeItem.
using System.Collections.Generic;
using System.Linq;

namespace winpcxLib
{
    public interface IExtension
    {
        string Type { get; set; }
        int Critical { get; set; }
        void AddParam(string name, string value);
    }

    public class Extension : IExtension
    {
        internal readonly List<string[]> Params = new List<string[]>();
        public string Type { get; set; }
        public int Critical { get; set; }
        public void AddParam(string name, string value) => Params.Add(new[] { name, value });
    }

    // The name/value params of all the extensions added, in order.
    public class Extensions
    {
        readonly List<string[]> items = new List<string[]>();
        public void AddItem(IExtension ext) => items.AddRange(((Extension)ext).Params);
        public int GetParamCount() => items.Count;
        public string GetParamName(int i) => items[i][0];
        public string GetParamValue(int i) => items[i][1];
        internal void Add(string name, string value) => items.Add(new[] { name, value });
        internal string Get(string name) => items.FirstOrDefault(p => p[0] == name)?[1];
    }

    public class ItemList<T>
    {
        internal readonly List<T> Items = new List<T>();
        public void AddItem(T item) => Items.Add(item);
    }

    public interface winpcxChequeItem
    {
        string Product { get; set; }
        float Quantity { get; set; }
        string Amount { get; set; }
    }

    public class ChequeItem : winpcxChequeItem
    {
        public string Product { get; set; }
        public float Quantity { get; set; }
        public int Amount { get; set; }
        string winpcxChequeItem.Amount { get => Amount.ToString(); set => Amount = int.Parse(value); }
    }

    public class winpcxPaymentItem
    {
        // P points, C cash, I bank card, K other card, N bonus
        public string PayMeans { get; set; }
        public string Amount { get; set; }
    }

    public class InfoRequest
    {
        public string ClientID { get; set; }
        public int ClientIDType { get; set; }
        public Extensions Extensions { get; } = new Extensions();
        public ItemList<winpcxChequeItem> Cheque { get; } = new ItemList<winpcxChequeItem>();
    }

    public class winpcxAuthRequestData : InfoRequest
    {
        public string Currency { get; set; }
        public string Amount { get; set; }
        public ItemList<winpcxPaymentItem> Payment { get; } = new ItemList<winpcxPaymentItem>();
    }

    public class winpcxRefundRequest : winpcxAuthRequestData
    {
        public string OrigID { get; set; }
        public string OrigLocation { get; set; }
        public string OrigPartnerID { get; set; }
        public string OrigTerminal { get; set; }
    }

    // A reversal request (Reverse_V2) and a response's transaction (a refused request gets none).
    public class winpcxTransaction
    {
        public string ID { get; set; } = "";
        public string Terminal { get; set; }
        public string PartnerID { get; set; }
        public string Location { get; set; }
        public string ClientID { get; set; }
        public int ClientIDType { get; set; }
        public Extensions Extensions { get; } = new Extensions();
    }

    public class winpcxAuthResponseData
    {
        public winpcxTransaction Transaction { get; internal set; }
        public string ChequeMessage { get; set; } = "";
        public Extensions Extensions { get; } = new Extensions();
    }

    public class CardInfoItem
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Relation { get; set; }
        public string Value { get; set; }
    }

    public class AuthResponse : winpcxAuthResponseData
    {
        internal readonly List<CardInfoItem> CardInfo = new List<CardInfoItem>();
        public string MaxChequePoints { get; set; } = "0";
        public string MinChequePoints { get; set; } = "0";
        public int GetCardInfoItemCount() => CardInfo.Count;
        public object GetCardInfoItemAt(int i) => CardInfo[i];
    }

    public class winpcxRefundResponse : winpcxAuthResponseData { }

    public interface IReverseResponse
    {
        string ChequeMessage { get; set; }
    }

    public class ReverseResponse : winpcxAuthResponseData, IReverseResponse { }
}
