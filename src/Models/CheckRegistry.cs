namespace PrintApp.Models;

public class CheckRegistry
{
    public List<CheckRecord> Records { get; set; } = new();
    public List<PartyInfo> Payers { get; set; } = new();
    public List<PartyInfo> Payees { get; set; } = new();
}
