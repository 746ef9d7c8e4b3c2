/*
 * Request body for the razdolzi endpoint: a Waiter the controller requires, optional From and To,
 * decimal totals, integer counts and a list of RazdolziItem lines.
 */
using System.Collections.Generic;

namespace PosPrinterService.Models;

public class RazdolziItem
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Unlike OrderItem.Qty, Qty here has no default and is 0 when omitted.
    /// </summary>
    public decimal Qty { get; set; }
    public decimal Amount { get; set; }
}

public class RazdolziRequest
{
    public string? Waiter { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
    public decimal KitchenTotal { get; set; }
    public decimal BarTotal { get; set; }
    public int Markici { get; set; }
    public int ReceiptCount { get; set; }
    public int PresmetkaCount { get; set; }
    public decimal CashTotal { get; set; }
    public decimal CardTotal { get; set; }
    public decimal Total { get; set; }
    public string? PrinterKey { get; set; }
    public List<RazdolziItem> Items { get; set; } = new();
}
