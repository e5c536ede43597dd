namespace PrintApp.Models;

/// <summary>
/// One entry of the cheque register. The database keeps the ticket as TicketPrefix and
/// TicketSuffix; TicketNumber is their join.
/// </summary>
public class CheckRecord
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public DateTime PrintDate { get; set; } = DateTime.Today;
    public string InvoiceNumber { get; set; } = "";
    public string PayerName { get; set; } = "";
    public string PayerAccount { get; set; } = "";
    public string PayerBank { get; set; } = "";
    public string PayeeName { get; set; } = "";
    public string PayeeAccount { get; set; } = "";
    public string PayeeBank { get; set; } = "";
    public decimal Amount { get; set; }
    public string Purpose { get; set; } = "";
    public string TicketPrefix { get; set; } = "";
    public string TicketSuffix { get; set; } = "";
    public string HandlerName { get; set; } = "";
    public string HandlerIdNumber { get; set; } = "";
    public string HandlerPhone { get; set; } = "";
    public string SettlementMark { get; set; } = "";
    public string Notes { get; set; } = "";
    public DateTime? CheckPrintedAt { get; set; }
    public DateTime? DepositPrintedAt { get; set; }
    public DateTime? SettlementPrintedAt { get; set; }
    public bool IsVoided { get; set; }

    /// <summary>
    /// Setting it splits at the trailing digit run: "ZP00123" gives "ZP" and "00123".
    /// </summary>
    public string TicketNumber
    {
        get => TicketPrefix + TicketSuffix;
        set
        {
            var text = (value ?? "").Trim();
            var split = text.Length;
            while (split > 0 && char.IsDigit(text[split - 1]))
            {
                split--;
            }
            TicketPrefix = text[..split];
            TicketSuffix = text[split..];
        }
    }

    public string Status => IsVoided ? "作废" : "";
}
