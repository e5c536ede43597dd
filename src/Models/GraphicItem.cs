namespace PrintApp.Models;

public enum GraphicType
{
    Text,
    Line,
    Rectangle,
    Ellipse,
    Image,
    Barcode
}

/// <summary>One item of a print template, placed in template units.</summary>
public class GraphicItem
{
    public int SourceIndex { get; set; } = -1;
    public float Left { get; set; }
    public float Top { get; set; }
    public float Width { get; set; }
    public float Height { get; set; }
    public string Field { get; set; } = "";
    public string? OriginalField { get; set; }
    public string Text { get; set; } = "";
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public string Formatstring { get; set; } = "";
    public string Format { get; set; } = "";
    public string Descrip { get; set; } = "";
    public float CharPitch { get; set; }
    public int Angle { get; set; }
    public int Alignment { get; set; }
    public int VerticalAlignment { get; set; }
    public bool Multiline { get; set; }
    public bool VerticalText { get; set; }
    public bool Distribute { get; set; }
    public GraphicType Type { get; set; }
    public bool IsDetail { get; set; }
    public bool Islock { get; set; }
    public Font Font { get; set; } = new("宋体", 10);
    public Color Color { get; set; } = Color.Black;
}
