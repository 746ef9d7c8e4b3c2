/*
 * Request models for the markica endpoint: OrderItem is one ordered line, and MarkicaRequest
 * carries table, waiter, order number, note and the item list.
 */
using System.Collections.Generic;

namespace PosPrinterService.Models;

public class OrderItem
{
    public string Name { get; set; } = "";
    /// <summary>
    /// Qty defaults to 1 when the JSON omits it.
    /// </summary>
    public decimal Qty { get; set; } = 1;
    public string? Note { get; set; }
    public decimal? Price { get; set; }
}

public class MarkicaRequest
{
    public string? TableNumber { get; set; }
    public string? Waiter { get; set; }
    public string? OrderNumber { get; set; }
    public string? Note { get; set; }
    // Which printer config section to use; defaults to "markica" when omitted.
    public string? PrinterKey { get; set; }
    public List<OrderItem> Items { get; set; } = new();
}
