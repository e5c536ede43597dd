namespace PrintApp.Models;

/// <summary>
/// A print template: the page (PWidth/PHeight in inches) and the items placed on it in template
/// units of SourcedpiX/SourcedpiY.
/// </summary>
public class GraphicsList
{
    public List<GraphicItem> Items { get; set; } = new();
    public float PWidth { get; set; }
    public float PHeight { get; set; }
    public float PaperWidthMm { get; set; }
    public float PaperHeightMm { get; set; }
    public float SourcedpiX { get; set; }
    public float SourcedpiY { get; set; }
    public string Datafilename { get; set; } = "";
    /// <summary>1-based sheet index of the data file; 0 when unset.</summary>
    public int Datafileindex { get; set; }
    public int Fangxiang { get; set; }
    public int Count { get; set; }
    public string Printername { get; set; } = "";
    public Image? BackgroundImage { get; set; }
}
