/*
 * Holds string values keyed by a row object and a field name. ApplyTo copies every value stored
 * for one row into that row's field dictionary, replacing any existing field. Keys rely on the row
 * object's own equality.
 */
namespace PrintApp.Services;

public sealed class FieldOverrides
{
    /// <summary>
    /// A fresh object that equals only itself, usable as the row key for values not tied to any
    /// row.
    /// </summary>
    public static readonly object NoRow = new();
    private readonly Dictionary<(object Row, string Field), string> _values = [];

    public int Count => _values.Count;

    public bool Contains(object row, string field) => _values.ContainsKey((row, field));

    public bool TryGet(object row, string field, out string value)
    {
        if (_values.TryGetValue((row, field), out var found))
        {
            value = found;
            return true;
        }
        value = "";
        return false;
    }

    public void Set(object row, string field, string value) => _values[(row, field)] = value;

    public void Remove(object row, string field) => _values.Remove((row, field));

    public void Clear() => _values.Clear();

    public void ApplyTo(object row, IDictionary<string, string> rowData)
    {
        foreach (var ((overrideRow, field), value) in _values)
        {
            if (Equals(overrideRow, row))
                rowData[field] = value;
        }
    }
}
