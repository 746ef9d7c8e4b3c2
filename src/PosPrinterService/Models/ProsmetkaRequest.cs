/*
 * Request body for the prosmekta endpoint, reusing OrderItem lines plus an optional Discount.
 */
using System.Collections.Generic;

namespace PosPrinterService.Models;

public class ProsmetkaRequest
{
    public string? TableNumber { get; set; }
    public string? Waiter { get; set; }
    public decimal? Discount { get; set; }
    public string? Note { get; set; }
    public string? PrinterKey { get; set; }
    public List<OrderItem> Items { get; set; } = new();
}
