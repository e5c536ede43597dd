using PrintApp.Models;

namespace PrintApp;

public class QuickEntryData
{
    public decimal Amount { get; set; }
    public DateTime PrintDate { get; set; } = DateTime.Today;
    public PartyInfo Payer { get; set; } = new();
    public PartyInfo Payee { get; set; } = new();
    public string Purpose { get; set; } = "";
    public string TicketNumber { get; set; } = "";
}
