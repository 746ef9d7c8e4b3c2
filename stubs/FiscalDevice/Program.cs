// Stand-in for the fiscal printer: NOT a real device. It sits at the other end of a serial line
// (a file path, e.g. the device end of socat's pseudo-terminal pair), answers the commands
// FiscalService sends in the frame stubs/Accent.Ecr speaks, from its own state, and prints each
// document it would put on paper to standard output. Its state lives in memory only.
//   usage: FiscalDevice <serial line path>
using System.Globalization;
using System.Text;

var line = new FileStream(args[0], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
var device = new FiscalDevice.Device();
Console.WriteLine($"Fiscal device stand-in listening on {args[0]}");
while (true)
{
    // Host to device: 01 SEQ CMD LENHI LENLO DATA 03
    if (ReadByte() != 0x01) continue;
    byte seq = ReadByte(), cmd = ReadByte();
    int length = ReadByte() << 8 | ReadByte();
    var data = new byte[length];
    for (int i = 0; i < length; i++) data[i] = ReadByte();
    if (ReadByte() != 0x03) continue;

    var (reply, status) = device.Handle(cmd, data);
    // Device to host: 01 SEQ CMD LENHI LENLO DATA 04 S0..S5 03
    var frame = new List<byte> { 0x01, seq, cmd, (byte)(reply.Length >> 8), (byte)reply.Length };
    frame.AddRange(reply);
    frame.Add(0x04);
    frame.AddRange(status);
    frame.Add(0x03);
    line.Write(frame.ToArray());
    line.Flush();
}

byte ReadByte()
{
    int b = line.ReadByte();
    // The line is gone once socat stops.
    if (b < 0) Environment.Exit(0);
    return (byte)b;
}

namespace FiscalDevice
{
    public class Device
    {
        private const decimal MaxReceiptTotal = 9_999_999.99m;
        private static readonly Encoding Cp1251 = CodePagesEncodingProvider.Instance.GetEncoding(1251)!;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // S0 bit 0 syntax error, bit 1 invalid command, bit 5 general error (set with any error);
        // S1 bit 0 sum overflow, bit 1 command not allowed now; S2 bit 3 fiscal receipt open.
        private const int SyntaxError = 0x01, InvalidCommand = 0x02, SumOverflow = 0x100, NotAllowed = 0x200;

        // The receipt now open, if any
        private bool _open, _void;
        private string _header = "";
        private readonly List<string> _lines = new();
        private decimal _total, _tender;
        private string _paymentType = "P";

        // Counters and cash of the day
        private int _documentsToday, _receiptNumber, _closure = 1;
        private decimal _dayTotal, _cash, _cashIn, _cashOut;
        private readonly List<(DateTime Date, int Number, decimal Total)> _closures = new();

        public (byte[] Reply, byte[] Status) Handle(byte cmd, byte[] data)
        {
            var text = Cp1251.GetString(data);
            var (reply, error) = cmd switch
            {
                0x4A => ("", 0),
                0x30 or 0x55 => Open(text, cmd == 0x55),
                0x31 => Sale(data),
                0x33 => Discount(text),
                0x35 => Pay(text),
                0x38 or 0x56 => Close(cmd == 0x56),
                0x4C => (_open ? $"1,{_lines.Count},{F2(_total)},{F2(_tender)}" : "0,0,0.00,0.00", 0),
                0x45 => Report(text),
                0x46 => Cash(text),
                0x4F or 0x5E => Periodic(text, cmd == 0x5E),
                _ => ("", InvalidCommand),
            };
            var status = new byte[6];
            status[0] = (byte)(error & 0xFF);
            if (error != 0) status[0] |= 0x20;
            status[1] = (byte)(error >> 8);
            if (_open) status[2] |= 0x08;
            return (Cp1251.GetBytes(error == 0 ? reply : ""), status);
        }

        private (string, int) Open(string text, bool isVoid)
        {
            if (_open) return ("", NotAllowed);
            var parts = text.Split(',');
            if (parts.Length != 3 || !int.TryParse(parts[0], out var op) || !int.TryParse(parts[2], out var till))
                return ("", SyntaxError);
            (_open, _void, _total, _tender, _paymentType) = (true, isVoid, 0m, 0m, "P");
            _lines.Clear();
            _header = $"{(isVoid ? "VOID RECEIPT" : "FISCAL RECEIPT")} operator {op} till {till}";
            return ("", 0);
        }

        // Description (two lines split by LF), TAB, optional 0x40, tax letter, "+price*quantity"
        private (string, int) Sale(byte[] data)
        {
            if (!_open) return ("", NotAllowed);
            int tab = Array.IndexOf(data, (byte)0x09);
            if (tab < 0) return ("", SyntaxError);
            int i = tab + 1;
            if (i < data.Length && data[i] == 0x40) i++;
            // А, Б, В, Г in code page 1251
            if (i >= data.Length || data[i] < 0xC0 || data[i] > 0xC3) return ("", SyntaxError);
            var priceQty = Cp1251.GetString(data, i + 1, data.Length - i - 1).Split('*');
            if (priceQty.Length != 2 || !priceQty[0].StartsWith('+')
                || !decimal.TryParse(priceQty[0], NumberStyles.Number, Inv, out var price)
                || !decimal.TryParse(priceQty[1], NumberStyles.Number, Inv, out var quantity))
                return ("", SyntaxError);
            var amount = Math.Round(price * quantity, 2);
            if (_total + amount > MaxReceiptTotal) return ("", SumOverflow);
            _total += amount;
            var name = Cp1251.GetString(data, 0, tab).Replace('\n', ' ');
            _lines.Add($"{name} {quantity.ToString("0.000", Inv)} x {F2(price)} = {F2(amount)} {Cp1251.GetString(data, i, 1)}");
            return ("", 0);
        }

        // "00,+pp.pp" surcharge or "00,-pp.pp" discount, in percent of the subtotal
        private (string, int) Discount(string text)
        {
            if (!_open) return ("", NotAllowed);
            var parts = text.Split(',');
            if (parts.Length != 2 || !decimal.TryParse(parts[1], NumberStyles.Number, Inv, out var percent))
                return ("", SyntaxError);
            var change = Math.Round(_total * percent / 100, 2);
            _total += change;
            _lines.Add($"{(percent < 0 ? "DISCOUNT" : "SURCHARGE")} {F2(percent)}% {F2(change)}");
            return ("", 0);
        }

        // TAB, optional payment letter, optional amount; no amount pays the rest
        private (string, int) Pay(string text)
        {
            if (!_open) return ("", NotAllowed);
            if (!text.StartsWith('\t')) return ("", SyntaxError);
            var rest = text[1..];
            if (rest.Length > 0 && char.IsLetter(rest[0]))
            {
                if (!"PNCD".Contains(rest[0])) return ("", SyntaxError);
                _paymentType = rest[0].ToString();
                rest = rest[1..];
            }
            decimal amount;
            if (rest.Length == 0) amount = Math.Max(0, _total - _tender);
            else if (!decimal.TryParse(rest, NumberStyles.Number, Inv, out amount) || amount <= 0)
                return ("", SyntaxError);
            // Cash counts toward the till up to what was due; the rest is change.
            if (_paymentType == "P")
                _cash += (_void ? -1 : 1) * Math.Min(amount, Math.Max(0, _total - _tender));
            _tender += amount;
            return ("", 0);
        }

        // 38h closes the open receipt of either kind, 56h a void one only
        private (string, int) Close(bool voidOnly)
        {
            if (!_open || (voidOnly && !_void) || _tender < _total) return ("", NotAllowed);
            _open = false;
            _documentsToday++;
            _receiptNumber++;
            _dayTotal += _void ? -_total : _total;
            Console.WriteLine($"{_header} #{_receiptNumber}: {string.Join("; ", _lines)}");
            Console.WriteLine($"  TOTAL {F2(_total)}  PAID {F2(_tender)} ({_paymentType})");
            return ($"{_documentsToday},{_receiptNumber}", 0);
        }

        // "" or "0" is the Z report (the day is closed), "2" the X report (nothing reset)
        private (string, int) Report(string text)
        {
            bool z = text is "" or "0";
            if (!z && text != "2") return ("", SyntaxError);
            if (_open) return ("", NotAllowed);
            var reply = $"{_closure},{F2(_dayTotal)}";
            Console.WriteLine($"{(z ? "Z" : "X")} REPORT closure {_closure}: {_documentsToday} document(s), day's total {F2(_dayTotal)}, cash {F2(_cash)}");
            if (z)
            {
                _closures.Add((DateTime.Today, _closure, _dayTotal));
                (_dayTotal, _documentsToday) = (0m, 0);
                _closure++;
            }
            return (reply, 0);
        }

        // No data reads the totals; a signed amount puts cash in or takes it out
        private (string, int) Cash(string text)
        {
            if (text.Length > 0)
            {
                if (!decimal.TryParse(text, NumberStyles.Number, Inv, out var amount) || amount == 0)
                    return ("", SyntaxError);
                if (_open || -amount > _cash)
                    return ($"F,{F2(_cash)},{F2(_cashIn)},{F2(_cashOut)}", 0);
                _cash += amount;
                if (amount > 0) _cashIn += amount; else _cashOut -= amount;
                Console.WriteLine($"CASH {(amount > 0 ? "IN" : "OUT")} {F2(Math.Abs(amount))}, in the till {F2(_cash)}");
            }
            return ($"P,{F2(_cash)},{F2(_cashIn)},{F2(_cashOut)}", 0);
        }

        // "ddMMyy,ddMMyy"
        private (string, int) Periodic(string text, bool detailed)
        {
            var parts = text.Split(',');
            if (parts.Length != 2
                || !DateTime.TryParseExact(parts[0], "ddMMyy", Inv, DateTimeStyles.None, out var from)
                || !DateTime.TryParseExact(parts[1], "ddMMyy", Inv, DateTimeStyles.None, out var to))
                return ("", SyntaxError);
            var closures = _closures.Where(c => c.Date >= from && c.Date <= to).ToList();
            Console.WriteLine($"{(detailed ? "DETAILED" : "SHORT")} PERIODIC REPORT {from:dd.MM.yy} - {to:dd.MM.yy}: " +
                              $"{closures.Count} closure(s), total {F2(closures.Sum(c => c.Total))}");
            if (detailed)
                foreach (var c in closures)
                    Console.WriteLine($"  closure {c.Number} {c.Date:dd.MM.yy} {F2(c.Total)}");
            return ("", 0);
        }

        private static string F2(decimal value) => value.ToString("F2", Inv);
    }
}
