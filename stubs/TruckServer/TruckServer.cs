// Stand-in for the truck-driver discount server, used because the real one can't be had here.
// An HTTP JSON server on 127.0.0.1 only: every POST body is one Message, the reply is the same Message with
// ErrorCode/ErrorDescription (and prices) filled. Usage: TruckServer.exe <port> [dataFile]; runs until Enter/Ctrl+C.
// The plug-in's setting TruckServer must be http://127.0.0.1:<port>/. Tests: new DiscountServer().Start(port, file).
// LastRequest(transactionId) gives the last request accepted for a transaction (e.g. its KKMInfo amounts).
// Data file (default truck-data.json beside the exe), comments allowed:
//   { "Cards": ["<card hash>", ...], "Products": { "<ProductIndex>": { "Rate": <percent>, "Limit": <max qty, optional> } } }
// Money is in kopecks. State (prepared/paid/cancelled transactions by TransactionId) is kept in memory.
// Error codes:
//   0 OK
//   1 card not registered in the programme (IsClientRequest, PaymentPrepareRequest)
//   2 product not sold under the programme (item Price)
//   3 quantity over the product's limit (item Price)
//   4 some items refused (PaymentPrepareRequest; the transaction is not kept)
//   5 bad request: bad JSON or fields, or no Transaction/TransactionId/CardInfo where one is needed
//   6 transaction not prepared (PaymentRequest for an unknown or cancelled id)
//   7 transaction already paid
//   8 payment not found (PaymentCancelRequest for an unknown or unpaid id)
//   9 payment already cancelled
//  10 unknown method
namespace TruckServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Threading;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class DiscountServer : IDisposable
    {
        private HttpListener listener;
        private HashSet<string> cards;
        private JObject products;
        // TransactionId -> "Prepared" / "Paid" / "Cancelled", and the last request accepted for it.
        private readonly Dictionary<string, string> states = new Dictionary<string, string>();
        private readonly Dictionary<string, JObject> requests = new Dictionary<string, JObject>();

        public void Start(int port, string dataFile = null)
        {
            dataFile = dataFile ?? Path.Combine(Path.GetDirectoryName(typeof(DiscountServer).Assembly.Location), "truck-data.json");
            var data = JObject.Parse(File.ReadAllText(dataFile));
            cards = new HashSet<string>(data["Cards"].Select(a => (string)a));
            products = (JObject)data["Products"];
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        /// <summary>
        /// A copy of the last request accepted for the transaction (Method, Transaction with its KKMInfo amounts), or null.
        /// </summary>
        public JObject LastRequest(string transactionId)
        {
            lock (states)
                return requests.TryGetValue(transactionId, out var m) ? (JObject)m.DeepClone() : null;
        }

        private void Loop()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
                    body = reader.ReadToEnd();
                JObject reply;
                try
                {
                    lock (states)
                        reply = Handle(JObject.Parse(body));
                }
                catch (Exception)
                {
                    reply = Error(new JObject(), 5, "Неверный запрос");
                }
                var bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private JObject Handle(JObject m)
        {
            var t = m["Transaction"] as JObject;
            var id = (string)t?["TransactionId"];
            switch ((string)m["Method"])
            {
                case "IsClientRequest":
                    return CheckCard(m, m["CardInfo"]) ?? Error(m, 0, null);
                case "PaymentPrepareRequest":
                    if (id == null)
                        return Error(m, 5, "Нет транзакции");
                    return CheckCard(m, t["CardInfo"]) ?? Prepare(m, t, id);
                case "PaymentRequest":
                    if (id == null)
                        return Error(m, 5, "Нет транзакции");
                    if (!states.ContainsKey(id) || states[id] == "Cancelled")
                        return Error(m, 6, "Транзакция " + id + " не подготовлена");
                    if (states[id] == "Paid")
                        return Error(m, 7, "Транзакция " + id + " уже оплачена");
                    states[id] = "Paid";
                    requests[id] = m;
                    return Error(m, 0, null);
                case "PaymentCancelRequest":
                    if (id == null)
                        return Error(m, 5, "Нет транзакции");
                    if (!states.ContainsKey(id) || states[id] == "Prepared")
                        return Error(m, 8, "Оплата " + id + " не найдена");
                    if (states[id] == "Cancelled")
                        return Error(m, 9, "Оплата " + id + " уже отменена");
                    states[id] = "Cancelled";
                    requests[id] = m;
                    return Error(m, 0, null);
                default:
                    return Error(m, 10, "Неизвестный метод " + m["Method"]);
            }
        }

        private JObject CheckCard(JObject m, JToken cardInfo)
        {
            var hash = (string)cardInfo?["CardHashNumber"];
            if (hash == null)
                return Error(m, 5, "Нет данных карты");
            return cards.Contains(hash) ? null : Error(m, 1, "Карта не зарегистрирована в программе");
        }

        private JObject Prepare(JObject m, JObject t, string id)
        {
            int totalDiscount = 0;
            bool refused = false;
            foreach (JObject item in (JArray)t["Items"] ?? new JArray())
            {
                var preset = (JObject)item["Preset"] ?? new JObject();
                var price = new JObject
                {
                    ["Mode"] = preset["Mode"] ?? 0,
                    ["Price"] = preset["Price"] ?? 0,
                    ["Quantity"] = preset["Quantity"] ?? 0,
                    ["Amount"] = preset["Amount"] ?? 0
                };
                item["Price"] = price;
                var product = products[(string)item["ProductIndex"] ?? ""];
                int limit = (int?)product?["Limit"] ?? 0;
                if (product == null)
                {
                    refused = true;
                    Error(price, 2, "Товар не продаётся по программе");
                    continue;
                }
                if (limit > 0 && (int)price["Quantity"] > limit)
                {
                    refused = true;
                    price["QuantityLimit"] = limit;
                    Error(price, 3, "Превышен лимит количества: " + limit);
                    continue;
                }
                decimal rate = (decimal)product["Rate"];
                int amount = (int)price["Amount"];
                int discountAmount = amount - (int)Math.Round(amount * rate / 100, MidpointRounding.AwayFromZero);
                price["DiscountRate"] = rate;
                price["DiscountPrice"] = (int)price["Price"] - (int)Math.Round((int)price["Price"] * rate / 100, MidpointRounding.AwayFromZero);
                price["DiscountAmount"] = discountAmount;
                price["QuantityLimit"] = limit;
                Error(price, 0, null);
                totalDiscount += amount - discountAmount;
            }
            t["TotalDiscountAmount"] = totalDiscount;
            if (refused)
            {
                states.Remove(id);
                return Error(m, 4, "Не все товары продаются по программе");
            }
            states[id] = "Prepared";
            requests[id] = m;
            return Error(m, 0, null);
        }

        private static JObject Error(JObject m, int code, string description)
        {
            m["ErrorCode"] = code;
            if (description == null)
                m.Remove("ErrorDescription");
            else
                m["ErrorDescription"] = description;
            return m;
        }

        public void Dispose()
        {
            listener?.Close();
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var server = new DiscountServer())
            {
                server.Start(int.Parse(args[0]), args.Length > 1 ? args[1] : null);
                Console.WriteLine("TruckServer on http://127.0.0.1:" + args[0] + "/ - press Enter to stop");
                // With no console input (EOF) it runs until the process is killed.
                if (Console.ReadLine() == null)
                    Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
