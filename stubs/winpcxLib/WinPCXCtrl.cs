// Stand-in for the PCX loyalty COM control winpcxLib.WinPCXCtrl and its server: neither can be had
// here (and Mono has no COM). Create it with new WinPCXCtrl(), set the properties, call Init().
//
// ConnectionString = path of the ledger file (the "server"). While the file does not exist the
// server counts as unreachable: GetInfo_V1, debits and Reverse_V2 fail with 2; accruals and
// Refund_V1 answer 1 (saved offline) with a transaction ID and a cheque message, but change no
// ledger and are never replayed.
// Ledger: lines of ';'-separated fields, other lines kept as they are. Amounts in kopecks.
//   C;HASH;BALANCE;STATUS        a card: hash (upper case), points, A active / B blocked
//   T;ID;HASH;TERMINAL;DEBIT;CREDIT;BACK_DEBIT;BACK_CREDIT;ORIG_ID;STATE
//       a transaction: points taken from / added to the card, how much of those later refunds
//       gave back, the refunded transaction (refunds only), A active / R reversed.
// A card missing from the ledger is an active card with 0 points (added on its first operation).
// Accrual: 0.5% (rounded down) of the C, I and K payment items; N (bonus) and P earn nothing.
// P items debit points. Refund_V1 of OrigID gives back up to its P items of the points the
// original debited and takes back up to 0.5% of its C+I+K of what it accrued (of what is left,
// maybe 0). Reverse_V2 undoes what is left of transaction ID. Transactions are found by ID,
// terminal and card. A negative payment item amount is bad request data (8). Codes: 0 ok, the
// others in Messages below; a refused request's response has no Transaction. Messages: lines
// joined by "\r\n".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace winpcxLib
{
    public interface IWinPCXCtrl
    {
        int Init();
#pragma warning disable 0465 // the control's own method name
        void Finalize();
#pragma warning restore 0465
    }

    public class WinPCXCtrl : IWinPCXCtrl
    {
        const long RatePerMille = 5;
        bool ready;
        List<string> lines;

        public string ConnectionString { get; set; }
        public int ConnectTimeout { get; set; }
        public int SendRecvTimeout { get; set; }
        public int BackgndFlushPeriod { get; set; }
        public string Terminal { get; set; }
        public string Location { get; set; }
        public string PartnerID { get; set; }
        public string CertSubjectName { get; set; }

        public int Init()
        {
            if (string.IsNullOrEmpty(ConnectionString)) return 9;
            if (string.IsNullOrEmpty(Terminal)) return 10;
            if (string.IsNullOrEmpty(PartnerID)) return 11;
            ready = true;
            return 0;
        }

        // Nothing is queued, so there is nothing to flush.
        public void EnableBkgndFlush(int enable) { }

        void IWinPCXCtrl.Finalize() => ready = false;

        public InfoRequest CreateInfoRequest() => new InfoRequest();
        public AuthResponse CreateAuthResponse() => new AuthResponse();
        public winpcxAuthRequestData CreateAuthRequest() => new winpcxAuthRequestData();
        public winpcxRefundRequest CreateRefundRequest() => new winpcxRefundRequest();
        public winpcxRefundResponse CreateRefundResponse() => new winpcxRefundResponse();
        public winpcxTransaction CreateTransaction() => new winpcxTransaction();
        public IReverseResponse CreateReverseResponse() => new ReverseResponse();
        public Extension CreateExtension() => new Extension();
        public ChequeItem CreateChequeItem() => new ChequeItem();
        public winpcxPaymentItem CreatePaymentItem() => new winpcxPaymentItem();

        static readonly string[] Messages =
        {
            "Успешно",
            "Нет связи: операция сохранена и будет отправлена позже",
            "Нет связи с сервером лояльности",
            "Компонент не инициализирован",
            "Недостаточно баллов",
            "Карта заблокирована",
            "Транзакция не найдена",
            "Транзакция уже отменена",
            "Неверные данные запроса",
            "Не задан ConnectionString",
            "Не задан Terminal",
            "Не задан PartnerID",
        };

        public string GetErrorMessage(int code) =>
            code >= 0 && code < Messages.Length ? Messages[code] : "Неизвестная ошибка " + code;

        public int GetInfo_V1(InfoRequest request, AuthResponse response)
        {
            return Run(() =>
            {
                if (!Open()) return 2;
                var card = Card(request.ClientID);
                long balance = N(card[2]);
                long max = card[3] == "A" ? Math.Max(0, balance) : 0;
                if (request.Cheque.Items.Count > 0)
                    max = Math.Min(max, request.Cheque.Items.Sum(i => N(i.Amount)));
                response.MaxChequePoints = max.ToString();
                response.MinChequePoints = "0";
                response.CardInfo.Add(new CardInfoItem { Name = "CS", Type = "S", Relation = "=", Value = card[3] });
                response.ChequeMessage = Message(request.Extensions, "Баланс: " + Rub(balance), "Можно списать: " + Rub(max));
                return 0;
            });
        }

        public int AuthPoints_V1(winpcxAuthRequestData request, winpcxAuthResponseData response, int flags)
        {
            return Run(() =>
            {
                long debit = Sum(request, "P");
                long credit = Accrual(request);
                if (!Open())
                {
                    if (debit > 0) return 2;
                    response.Transaction = new winpcxTransaction { ID = "OFF-" + Guid.NewGuid().ToString("N") };
                    response.ChequeMessage = Message(request.Extensions, Messages[1], "К начислению: " + Rub(credit), "Транзакция: " + response.Transaction.ID);
                    return 1;
                }
                var card = Card(request.ClientID);
                if (card[3] != "A") return 5;
                long balance = N(card[2]);
                if (debit > balance) return 4;
                card[2] = Add(card[2], credit - debit);
                Put(card);
                var id = NewId();
                Put(new[] { "T", id, card[1], Terminal, debit.ToString(), credit.ToString(), "0", "0", "", "A" });
                Save();
                response.Transaction = new winpcxTransaction { ID = id };
                response.ChequeMessage = Message(request.Extensions, "Списано: " + Rub(debit), "Начислено: " + Rub(credit),
                    "Баланс: " + Rub(N(card[2])), "Транзакция: " + id);
                return 0;
            });
        }

        public int Refund_V1(winpcxRefundRequest request, winpcxRefundResponse response, int flags)
        {
            return Run(() =>
            {
                long back = Sum(request, "P");
                long take = Accrual(request);
                if (!Open())
                {
                    response.Transaction = new winpcxTransaction { ID = "OFF-" + Guid.NewGuid().ToString("N") };
                    response.Extensions.Add("ORIG_ID", request.OrigID);
                    response.ChequeMessage = Message(request.Extensions, Messages[1], "Транзакция: " + response.Transaction.ID);
                    return 1;
                }
                var orig = Find(request.OrigID, request.OrigTerminal, request.ClientID);
                if (orig == null) return 6;
                if (orig[9] != "A") return 7;
                back = Math.Min(back, N(orig[4]) - N(orig[6]));
                take = Math.Min(take, N(orig[5]) - N(orig[7]));
                back = Math.Max(0, back);
                take = Math.Max(0, take);
                orig[6] = Add(orig[6], back);
                orig[7] = Add(orig[7], take);
                Put(orig);
                var card = Card(orig[2]);
                card[2] = Add(card[2], back - take);
                Put(card);
                var id = NewId();
                Put(new[] { "T", id, card[1], Terminal, take.ToString(), back.ToString(), "0", "0", orig[1], "A" });
                Save();
                response.Transaction = new winpcxTransaction { ID = id };
                response.Extensions.Add("POINTS_RETURNED", back.ToString());
                response.Extensions.Add("POINTS_TAKEN_BACK", take.ToString());
                response.Extensions.Add("BALANCE", card[2]);
                response.ChequeMessage = Message(request.Extensions, "Возврат по транзакции " + orig[1],
                    "Возвращено баллов: " + Rub(back), "Отменено начислений: " + Rub(take),
                    "Баланс: " + Rub(N(card[2])), "Транзакция: " + id);
                return 0;
            });
        }

        public int Reverse_V2(winpcxTransaction request, IReverseResponse response, int flags)
        {
            return Run(() =>
            {
                if (!Open()) return 2;
                var t = Find(request.ID, request.Terminal, request.ClientID);
                if (t == null) return 6;
                var orig = t[8] == "" ? null : Find(t[8], null, null);
                if (t[9] != "A" || orig?[9] == "R") return 7;
                long back = N(t[4]) - N(t[6]);
                long take = N(t[5]) - N(t[7]);
                if (orig != null)
                {
                    orig[6] = Add(orig[6], -N(t[5]));
                    orig[7] = Add(orig[7], -N(t[4]));
                    Put(orig);
                }
                t[9] = "R";
                Put(t);
                var card = Card(t[2]);
                card[2] = Add(card[2], back - take);
                Put(card);
                Save();
                response.ChequeMessage = Message(request.Extensions, "Отмена транзакции " + t[1],
                    "Возвращено баллов: " + Rub(back), "Отменено начислений: " + Rub(take), "Баланс: " + Rub(N(card[2])));
                return 0;
            });
        }

        int Run(Func<int> operation)
        {
            if (!ready) return 3;
            try
            {
                return operation();
            }
            catch (Exception e) when (e is FormatException || e is ArgumentNullException || e is OverflowException)
            {
                return 8;
            }
        }

        static long Sum(winpcxAuthRequestData request, params string[] means) =>
            request.Payment.Items.Where(p => means.Contains(p.PayMeans)).Select(p => N(p.Amount)).Sum(n => n < 0 ? throw new FormatException() : n);

        static long Accrual(winpcxAuthRequestData request) => Math.Max(0, Sum(request, "C", "I", "K")) * RatePerMille / 1000;

        static long N(string s) => long.Parse(s);

        static string Add(string s, long delta) => (N(s) + delta).ToString();

        static string Rub(long kopecks) => (kopecks / 100m).ToString("0.00", CultureInfo.InvariantCulture);

        static string Message(Extensions ext, params string[] text)
        {
            var pan = ext.Get("PAN4");
            var head = string.IsNullOrEmpty(pan) ? new[] { "Баллы лояльности" } : new[] { "Баллы лояльности", "Карта: " + pan };
            return string.Join("\r\n", head.Concat(text));
        }

        bool Open()
        {
            if (!File.Exists(ConnectionString)) return false;
            lines = File.ReadAllLines(ConnectionString).ToList();
            return true;
        }

        void Save() => File.WriteAllLines(ConnectionString, lines);

        int IndexOf(string kind, string key) =>
            lines.FindIndex(l => l.Split(';')[0] == kind && l.Split(';').ElementAtOrDefault(1)?.ToUpperInvariant() == key?.ToUpperInvariant());

        string[] Card(string hash)
        {
            if (string.IsNullOrEmpty(hash)) throw new FormatException();
            int i = IndexOf("C", hash);
            return i < 0 ? new[] { "C", hash.ToUpperInvariant(), "0", "A" } : lines[i].Split(';');
        }

        // A transaction by ID; terminal and card are checked when given.
        string[] Find(string id, string terminal, string hash)
        {
            int i = IndexOf("T", id);
            if (i < 0) return null;
            var t = lines[i].Split(';');
            if (terminal != null && t[3] != terminal) return null;
            if (!string.IsNullOrEmpty(hash) && t[2] != hash.ToUpperInvariant()) return null;
            return t;
        }

        void Put(string[] fields)
        {
            int i = IndexOf(fields[0], fields[1]);
            if (i < 0) lines.Add(string.Join(";", fields));
            else lines[i] = string.Join(";", fields);
        }

        string NewId() => Terminal + "-" + (lines.Count(l => l.StartsWith("T;")) + 1).ToString("D6");
    }
}
