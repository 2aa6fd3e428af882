namespace PelviTor.Desktop.Receipt
{
    /// <summary>One decoded receipt, for the tray popup and the log.</summary>
    public sealed record ReceiptEvent(DateTime At, ParsedReceipt? Receipt, string Status, bool Printed);
}
