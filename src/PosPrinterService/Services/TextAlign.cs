/*
 * Three alignment values with default numbering: Left 0, Center 1, Right 2.
 */
using PosPrinterService.Models;

namespace PosPrinterService.Services;

public enum TextAlign { Left, Center, Right }
