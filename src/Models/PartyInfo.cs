namespace PrintApp.Models;

public class PartyInfo
{
    public string Name { get; set; } = "";
    public string Account { get; set; } = "";
    public string Bank { get; set; } = "";
}
