// Stand-in for the bank pinpad's COM server class SBRFSRV.Server: the pinpad and its COM server
// can't be had here (and Mono has no COM), so this plain class does the work from a config file
// and a journal file.
//
// Config: env var SBRFSRV_CONFIG = path of a key=value text file, read on every NFun
// ('#' lines and blank lines are skipped). Keys:
//   Card      full card number of the presented card (ClientCard returns it as is)
//   CardType  number as text, e.g. 1;  Hash  card hash;  OwnCard  1 = the bank's own card, else 0
//   CardName, ClientExpiryDate, CardData, CardLSData, OutText, LoyaltyIdentifier  optional
//   Mode      charge | interrupt | verify | decline  (default charge)
//             interrupt: the first 4000 on a Server instance only reads the card and returns 4353
//             with the card params and an RRN; the next 4000 on that instance charges under that RRN.
//             verify: 4000 returns 4134.  decline: 4000 and 4002 return 12.
//   Journal   journal file path (default sbrfsrv-journal.txt beside the config; relative = to it)
//   TermNum   terminal number (default 00000001)
//   Cut       hex code of the character that cuts the slip copies apart (default 01; e.g. 1B)
// Functions: 4000 pay, 4002 refund (by RRN with Track2 QSELECT, else Amount on the presented
// card), 4003 void by RRN, 5002 read card, 6000 reconciliation (closes the batch), 7000 report,
// 7004 short report. Amount is in kopecks. Outputs: RRN, Cheque and the card params.
// Return codes: 0 ok, 4353 card read without a charge, 4134 verification required,
//   1 no config (SBRFSRV_CONFIG unset or file missing), 2 no card presented (Card empty),
//   3 Amount missing or not positive, 4 unknown RRN, 5 operation already voided,
//   6 refund above what is left of the payment, 7 void of an operation outside the open batch,
//   8 unknown function, 12 declined (Mode=decline).
// Journal: one line per operation, fields separated by '|':
//   kind(PAY/REFUND)|RRN|amount in kopecks|masked card|department or -|batch (0 = open,
//   N = closed by the N-th reconciliation)|voided (0/1)|time yyyy-MM-dd HH:mm:ss|RRN refunded or empty
// Cheque: slip lines joined by "\r\n"; payment, refund and void slips hold a client and a cashier
// copy, each ending in a line of spaces (paper feed), separated by the Cut character.
// GParamString of a name never set gives "".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace SBRFSRV
{
    public class Server
    {
        static readonly HashSet<string> issued = new HashSet<string>();
        static readonly string[] cardKeys = { "CardName", "CardType", "Hash", "OwnCard", "ClientExpiryDate", "CardData", "CardLSData", "OutText", "LoyaltyIdentifier" };
        readonly Dictionary<string, string> inp = new Dictionary<string, string>();
        readonly Dictionary<string, string> outp = new Dictionary<string, string>();
        bool interrupted;
        string heldRrn;
        Dictionary<string, string> cfg;
        string journal;

        public Server()
        {
        }

        public void SParam(string name, object value)
        {
            inp[name] = Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public string GParamString(string name)
        {
            return outp.TryGetValue(name, out var v) || inp.TryGetValue(name, out v) ? v : "";
        }

        public int NFun(int function)
        {
            outp.Clear();
            try
            {
                return Run(function);
            }
            finally
            {
                inp.Clear();
            }
        }

        int Run(int function)
        {
            var path = Environment.GetEnvironmentVariable("SBRFSRV_CONFIG");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return 1;
            cfg = File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Contains('=') && !l.StartsWith("#"))
                .Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(a => a[0].Trim(), a => a[1].Trim());
            journal = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), Cfg("Journal", "sbrfsrv-journal.txt"));
            var mode = Cfg("Mode", "charge");
            int.TryParse(In("Amount"), out var amount);
            var rrn = In("RRN");
            var dept = In("Department") == "" ? "-" : In("Department");
            var ops = Load();
            switch (function)
            {
                case 4000:
                    if (Cfg("Card", "") == "")
                        return 2;
                    ReadCard();
                    if (mode == "verify")
                        return 4134;
                    if (mode == "decline")
                        return 12;
                    if (mode == "interrupt" && !interrupted)
                    {
                        interrupted = true;
                        heldRrn = NewRrn(ops);
                        outp["RRN"] = heldRrn;
                        return 4353;
                    }
                    if (amount <= 0)
                        return 3;
                    var pay = new[] { "PAY", heldRrn ?? NewRrn(ops), amount.ToString(), Mask(Cfg("Card", "")), dept, "0", "0", Now(), "" };
                    heldRrn = null;
                    return Done(ops, pay, "ОПЛАТА");
                case 4002:
                    if (mode == "decline")
                        return 12;
                    if (rrn != "" && In("Track2") == "QSELECT")
                    {
                        var orig = ops.FirstOrDefault(o => o[0] == "PAY" && o[1] == rrn);
                        if (orig == null)
                            return 4;
                        if (orig[6] == "1")
                            return 5;
                        long left = long.Parse(orig[2]) - ops.Where(o => o[8] == rrn && o[6] == "0").Sum(o => long.Parse(o[2]));
                        if (amount <= 0)
                            amount = (int)left;
                        if (amount <= 0 || amount > left)
                            return 6;
                        return Done(ops, new[] { "REFUND", NewRrn(ops), amount.ToString(), orig[3], dept == "-" ? orig[4] : dept, "0", "0", Now(), rrn }, "ВОЗВРАТ");
                    }
                    if (Cfg("Card", "") == "")
                        return 2;
                    if (amount <= 0)
                        return 3;
                    ReadCard();
                    return Done(ops, new[] { "REFUND", NewRrn(ops), amount.ToString(), Mask(Cfg("Card", "")), dept, "0", "0", Now(), "" }, "ВОЗВРАТ");
                case 4003:
                    var op = ops.FirstOrDefault(o => o[1] == rrn);
                    if (op == null)
                        return 4;
                    if (op[6] == "1")
                        return 5;
                    if (op[5] != "0")
                        return 7;
                    op[6] = "1";
                    Save(ops);
                    outp["RRN"] = op[1];
                    outp["Cheque"] = Copies(Slip("ОТМЕНА " + (op[0] == "PAY" ? "ОПЛАТЫ" : "ВОЗВРАТА"), op, dept == "-" ? op[4] : dept));
                    return 0;
                case 5002:
                    if (Cfg("Card", "") == "")
                        return 2;
                    ReadCard();
                    return 0;
                case 6000:
                    var batch = (ops.Select(o => int.Parse(o[5])).DefaultIfEmpty(0).Max() + 1).ToString();
                    var text = Head("СВЕРКА ИТОГОВ") + Totals(ops) + "ИТОГИ СОВПАЛИ\r\nПАКЕТ " + batch + " ЗАКРЫТ";
                    foreach (var o in ops.Where(o => o[5] == "0"))
                        o[5] = batch;
                    Save(ops);
                    outp["Cheque"] = text;
                    return 0;
                case 7000:
                    var sb = new StringBuilder(Head("ПОЛНЫЙ ОТЧЕТ"));
                    foreach (var o in ops.Where(o => o[5] == "0"))
                        sb.Append(o[7] + " " + o[0] + " " + o[1] + " " + o[3] + " " + Rub(o[2]) + (o[4] == "-" ? "" : " отд." + o[4]) + (o[6] == "1" ? " ОТМЕНЕНА" : "") + "\r\n");
                    outp["Cheque"] = sb + Totals(ops).TrimEnd();
                    return 0;
                case 7004:
                    outp["Cheque"] = (Head("КРАТКИЙ ОТЧЕТ") + Totals(ops)).TrimEnd();
                    return 0;
                default:
                    return 8;
            }
        }

        string In(string name)
        {
            return inp.TryGetValue(name, out var v) ? v : "";
        }

        string Cfg(string key, string def)
        {
            return cfg.TryGetValue(key, out var v) && v != "" ? v : def;
        }

        void ReadCard()
        {
            foreach (var k in cardKeys)
                outp[k] = Cfg(k, "");
            outp["OwnCard"] = Cfg("OwnCard", "0");
            outp["ClientCard"] = Cfg("Card", "");
            outp["TrxDate"] = DateTime.Now.ToString("dd.MM.yyyy");
            outp["TrxTime"] = DateTime.Now.ToString("HH:mm:ss");
            outp["TermNum"] = Cfg("TermNum", "00000001");
        }

        int Done(List<string[]> ops, string[] op, string title)
        {
            ops.Add(op);
            Save(ops);
            outp["RRN"] = op[1];
            outp["Cheque"] = Copies(Slip(title, op, op[4]));
            return 0;
        }

        List<string[]> Load()
        {
            return File.Exists(journal) ? File.ReadAllLines(journal).Where(l => l != "").Select(l => l.Split('|')).ToList() : new List<string[]>();
        }

        void Save(List<string[]> ops)
        {
            File.WriteAllLines(journal, ops.Select(o => string.Join("|", o)));
        }

        string NewRrn(List<string[]> ops)
        {
            long n = (ops.Count + 1) % 10000 * 100000000L + long.Parse(DateTime.Now.ToString("HHmmssff"));
            lock (issued)
            {
                while (issued.Contains(n.ToString("D12")) || ops.Any(o => o[1] == n.ToString("D12")))
                    n++;
                issued.Add(n.ToString("D12"));
            }
            return n.ToString("D12");
        }

        string Head(string title)
        {
            return "ТЕРМИНАЛ " + Cfg("TermNum", "00000001") + "\r\n" + Now() + "\r\n" + title + "\r\n";
        }

        string Slip(string title, string[] op, string dept)
        {
            return Head(title) + "СУММА: " + Rub(op[2]) + " руб.\r\nКАРТА: " + op[3] + "\r\nRRN: " + op[1] + "\r\n"
                + (dept == "-" ? "" : "ОТДЕЛ: " + dept + "\r\n") + "ОДОБРЕНО\r\n";
        }

        string Copies(string slip)
        {
            var cut = (char)Convert.ToInt32(Cfg("Cut", "01"), 16);
            return slip + "КОПИЯ КЛИЕНТА\r\n    \r\n" + cut + slip + "КОПИЯ КАССИРА\r\n    ";
        }

        static string Totals(List<string[]> ops)
        {
            var open = ops.Where(o => o[5] == "0").ToList();
            Func<IEnumerable<string[]>, string, string> line = (l, name) =>
                name + ": " + l.Count() + " на " + Rub(l.Sum(o => long.Parse(o[2])).ToString()) + " руб.\r\n";
            var pays = open.Where(o => o[0] == "PAY" && o[6] == "0");
            var refunds = open.Where(o => o[0] == "REFUND" && o[6] == "0");
            return line(pays, "ОПЛАТЫ") + line(refunds, "ВОЗВРАТЫ") + line(open.Where(o => o[6] == "1"), "ОТМЕНЫ")
                + "ИТОГО: " + Rub((pays.Sum(o => long.Parse(o[2])) - refunds.Sum(o => long.Parse(o[2]))).ToString()) + " руб.\r\n";
        }

        static string Rub(string kopecks)
        {
            return (long.Parse(kopecks) / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        }

        static string Mask(string card)
        {
            return card.Length < 10 ? card : card.Substring(0, 6) + new string('*', card.Length - 10) + card.Substring(card.Length - 4);
        }

        static string Now()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
