/*
 * Builds the ESC/POS bytes for four printouts: a kitchen slip without prices, a code page test, a
 * priced pre-receipt with a total, and a waiter settlement. Each builder method calls Init first
 * and then sets a code page. It appends a header, separators and body lines, cuts the paper and
 * returns the bytes from Build. After each big bold header the code turns bold and big text off
 * again so later lines print normally. PaperWidthChars is the column count passed to every
 * Separator and TwoColumn call.
 */
using PosPrinterService.Models;

namespace PosPrinterService.Services;

/// <summary>
/// Builds the ESC/POS bytes for the printed slips. A Маркица is a list of ordered items
/// to prepare; prices never belong on it.
/// </summary>
public static class ReceiptFormatter
{
    public static byte[] BuildMarkica(MarkicaRequest req, PrinterConfig cfg)
    {
        var w = cfg.PaperWidthChars;
        var b = new EscPosBuilder(cfg).Init().SetCodePage(cfg.CodePage);

        b.Align(TextAlign.Center).BigText(true).Bold(true).Line("МАРКИЦА");
        b.BigText(false).Bold(false);
        b.Separator(w);

        b.Align(TextAlign.Left);
        if (!string.IsNullOrWhiteSpace(req.TableNumber))
            b.Line($"Маса: {req.TableNumber}");
        if (!string.IsNullOrWhiteSpace(req.OrderNumber))
            b.Line($"Нарачка бр: {req.OrderNumber}");
        if (!string.IsNullOrWhiteSpace(req.Waiter))
            b.Line($"Келнер: {req.Waiter}");
        // The timestamp is the local clock of the machine building the slip, not a time taken from
        // the request.
        b.Line($"Време: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");

        b.Separator(w);

        foreach (var item in req.Items)
        {
            // Qty + name in bold. Prices never belong here.
            b.Bold(true).Line($"{item.Qty:0.##} x {item.Name}").Bold(false);
            if (!string.IsNullOrWhiteSpace(item.Note))
                b.Line($"   * {item.Note}");
        }

        if (!string.IsNullOrWhiteSpace(req.Note))
        {
            b.Separator(w);
            b.Line($"Забелешка: {req.Note}");
        }

        b.Separator(w);
        b.Cut(true);
        return b.Build();
    }

    /// <summary>
    /// Prints a test line for each candidate code page, each switched to that page:
    /// the one that shows the Cyrillic correctly is the right ESC t value for the printer.
    /// </summary>
    public static byte[] BuildCodePageTest(PrinterConfig cfg, IEnumerable<byte> codePages)
    {
        var w = cfg.PaperWidthChars;
        // The builder gets a null config so no configured code page applies, and every test line
        // below picks its own page.
        var b = new EscPosBuilder(null).Init();  // switch code page per line below
        b.Line("CODE PAGE TEST").Line("Use the number where the text is correct:");
        b.Separator(w);
        foreach (var cp in codePages)
            b.SetCodePage(cp).Line($"{cp,3}: Македонија ЃЌЉЊЏЅ ѓќљњџѕ");
        b.Separator(w);
        b.Cut(true);
        return b.Build();
    }

    /// <summary>A pre-receipt, "Пресметка" — what the guest is asked to pay from.
    /// A Маркица only lists items to cook; this lists items WITH prices and a grand total.</summary>
    public static byte[] BuildProsmetka(ProsmetkaRequest req, PrinterConfig cfg)
    {
        var w = cfg.PaperWidthChars;
        var b = new EscPosBuilder(cfg).Init().SetCodePage(cfg.CodePage);

        b.Align(TextAlign.Center).BigText(true).Bold(true).Line("ПРЕСМЕТКА");
        b.BigText(false).Bold(false);

        b.Align(TextAlign.Left);
        b.Separator(w);
        if (!string.IsNullOrWhiteSpace(req.TableNumber))
            b.Line($"Маса: {req.TableNumber}");
        if (!string.IsNullOrWhiteSpace(req.Waiter))
            b.Line($"Келнер: {req.Waiter}");
        b.Line($"Датум: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
        b.Separator(w);

        decimal subtotal = 0;
        foreach (var item in req.Items)
        {
            // A missing price counts as zero, so the item still prints but adds nothing to the
            // total; for example 2 x 150.00 prints a line total of 300.00.
            var unit = item.Price ?? 0;
            var line = unit * item.Qty;
            subtotal += line;
            b.Line(item.Name);
            b.TwoColumn($"  {item.Qty:0.##} x {unit:0.00}", $"{line:0.00}", w);
        }

        b.Separator(w);
        // The pattern matches only a non-null discount above zero, so a null, zero or negative
        // discount prints no row and leaves the subtotal unchanged.
        if (req.Discount is > 0m)
        {
            b.TwoColumn("Попуст:", $"-{req.Discount:0.00}", w);
            subtotal -= req.Discount.Value;
        }
        b.Bold(true);
        b.TwoColumn("ВКУПНО:", $"{subtotal:0.00} ден.", w);
        b.Bold(false);

        if (!string.IsNullOrWhiteSpace(req.Note))
        {
            b.Separator(w);
            b.Line(req.Note);
        }

        b.Separator(w);
        b.Align(TextAlign.Center);
        b.Line("Сметката ќе биде фискализирана");
        b.Line("по извршената уплата");
        b.Cut(true);
        return b.Build();
    }

    public static byte[] BuildRazdolzi(RazdolziRequest req, PrinterConfig cfg)
    {
        var w = cfg.PaperWidthChars;
        var b = new EscPosBuilder(cfg).Init().SetCodePage(cfg.CodePage);

        b.Align(TextAlign.Center).BigText(true).Bold(true).Line("РАЗДОЛЖУВАЊЕ");
        b.BigText(false).Bold(false);
        b.Align(TextAlign.Left);
        b.Separator(w);
        b.Bold(true).Line("Келнер: " + req.Waiter).Bold(false);
        b.Line("Период: " + FormatPeriod(req.From, req.To));
        b.Line($"Печатено: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
        b.Separator(w);

        // The null-conditional makes a null item list compare as false, so the sold-items section
        // and its closing separator are skipped entirely.
        if (req.Items?.Count > 0)
        {
            b.Bold(true).Line("ПРОДАДЕНИ АРТИКЛИ").Bold(false);
            foreach (var it in req.Items)
            {
                b.Line(it.Name);
                // Quantities here keep up to three decimals (0.###), one more than on the other
                // slips, so 0.125 prints in full.
                b.TwoColumn($"  {it.Qty:0.###} x", $"{it.Amount:0.00}", w);
            }
            b.Separator(w);
        }

        b.TwoColumn("Кујна:", $"{req.KitchenTotal:0.00}", w);
        b.TwoColumn("Шанк:", $"{req.BarTotal:0.00}", w);
        b.TwoColumn("Маркици:", $"{req.Markici}", w);
        b.Separator(w);
        b.TwoColumn("Сметки:", $"{req.ReceiptCount}", w);
        // The pre-receipt count row appears only when it is positive; the receipt count row above
        // always prints, even when it is zero.
        if (req.PresmetkaCount > 0)
            b.TwoColumn("  од кои просметки:", $"{req.PresmetkaCount}", w);
        b.TwoColumn("Кеш:", $"{req.CashTotal:0.00}", w);
        b.TwoColumn("Картичка:", $"{req.CardTotal:0.00}", w);
        b.Separator(w, '=');
        b.Bold(true);
        b.TwoColumn("ВКУПНО НАПЛАТЕНО:", $"{req.Total:0.00} ден.", w);
        b.Bold(false);
        b.Separator(w, '=');

        b.NewLine();
        b.Line("Келнер: ______________________");
        b.NewLine();
        b.Line("Примил: ______________________");
        b.Cut(true);
        return b.Build();
    }

    private static string FormatPeriod(string from, string to)
    {
        // "2026-04-08" → "08.04.2026"
        string FormatDate(string date) => DateTime.TryParseExact(date, "yyyy-MM-dd", null,
            System.Globalization.DateTimeStyles.None, out var parsed) ? parsed.ToString("dd.MM.yyyy") : date ?? "";
        // FormatDate turns an exact yyyy-MM-dd string into dd.MM.yyyy, returns any other string
        // unchanged and turns null into an empty string.
        var fromText = FormatDate(from); var toText = FormatDate(to);
        // When the start date is empty only the end date is shown, which may itself be empty.
        if (string.IsNullOrEmpty(fromText)) return toText;
        // A missing end date, or one equal to the start date, prints a single date instead of a
        // range.
        if (string.IsNullOrEmpty(toText) || fromText == toText) return fromText;
        return $"{fromText} - {toText}";
    }
}
