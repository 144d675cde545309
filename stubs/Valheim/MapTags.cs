// Stand-in for the game's main assembly: the string values a ZDO keeps (a portal's tag).
public partial class ZDO
{
    public void Set(string name, string value) => values[name.GetStableHashCode()] = value;
    public string GetString(string name, string defaultValue = "") => values.TryGetValue(name.GetStableHashCode(), out object value) ? (string)value : defaultValue;
}
