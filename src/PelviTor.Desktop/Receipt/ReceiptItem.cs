using System.Linq;

namespace PelviTor.Desktop.Receipt;

/// <summary>
/// A receipt item: its name, quantity, whether it is on the menu, and the
/// line it was read from.
/// </summary>
public sealed record ReceiptItem(string Name, decimal Qty, bool OnMenu, string Line);
