// Stand-in for the game (Kerbal Space Program): parts, their .cfg nodes, the part loader and the parts list's filters.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

public enum PartCategories
{
    none = -1, Pods, FuelTank, Engine, Control, Structural, Coupling, Payload, Aero, Ground, Thermal,
    Electrical, Communication, Science, Cargo, Utility
}

public class AvailablePart
{
    public string name, title, tags, manufacturer;
    public PartCategories category;
    public float cost;
    public string partUrl;
    public ConfigNode partConfig;
}

public class ConfigNode
{
    public string name;
    readonly List<ConfigNode> nodes = new List<ConfigNode>();
    readonly List<string[]> values = new List<string[]>();

    public ConfigNode GetNode(string name) => nodes.Find(n => n.name == name);

    public string GetValue(string name) => values.Find(v => v[0] == name)?[1];

    // Host only: the top-level nodes of a .cfg text.
    public static List<ConfigNode> Parse(string text)
    {
        var root = new ConfigNode();
        var open = new Stack<ConfigNode>();
        open.Push(root);
        string nextName = null;
        foreach (var line in text.Split('\n'))
        {
            int comment = line.IndexOf("//", StringComparison.Ordinal);
            foreach (var piece in Regex.Split(comment < 0 ? line : line.Remove(comment), "([{}])"))
            {
                var token = piece.Trim();
                int equals = token.IndexOf('=');
                if (token == "{")
                {
                    var node = new ConfigNode { name = nextName };
                    open.Peek().nodes.Add(node);
                    open.Push(node);
                }
                else if (token == "}") open.Pop();
                else if (equals >= 0) open.Peek().values.Add(new[] { token.Remove(equals).Trim(), token.Substring(equals + 1).Trim() });
                else if (token.Length > 0) nextName = token;
            }
        }
        return root.nodes;
    }
}

public static class PartLoader
{
    public static List<AvailablePart> LoadedPartsList { get; } = new List<AvailablePart>();

    public static void LoadParts(string gameDataFolder)
    {
        LoadedPartsList.Clear();
        var files = Directory.GetFiles(gameDataFolder, "*.cfg", SearchOption.AllDirectories);
        Array.Sort(files, StringComparer.Ordinal);
        foreach (var file in files)
        {
            var folder = Path.GetDirectoryName(file).Substring(gameDataFolder.Length).Replace('\\', '/').Trim('/');
            foreach (var node in ConfigNode.Parse(File.ReadAllText(file)))
            {
                if (node.name != "PART") continue;
                var name = node.GetValue("name");
                float.TryParse(node.GetValue("cost"), NumberStyles.Float, CultureInfo.InvariantCulture, out var cost);
                LoadedPartsList.Add(new AvailablePart
                {
                    name = name, title = node.GetValue("title"), tags = node.GetValue("tags"),
                    manufacturer = node.GetValue("manufacturer"),
                    category = Enum.TryParse(node.GetValue("category"), out PartCategories category) ? category : PartCategories.none,
                    cost = cost, partUrl = folder + "/" + name, partConfig = node
                });
            }
        }
    }
}

public class EditorPartListFilter<T>
{
    public string ID;
    public Func<T, bool> FilterCriteria;
    public string criteriaFailMessage;

    public EditorPartListFilter(string id, Func<T, bool> criteria, string criteriaFailMessage)
    {
        ID = id;
        FilterCriteria = criteria;
        this.criteriaFailMessage = criteriaFailMessage;
    }

    public static void FilterList(List<T> list, Func<T, bool> criteria) => list.RemoveAll(item => !criteria(item));
}

public class EditorPartListFilterList<T>
{
    readonly List<EditorPartListFilter<T>> filters = new List<EditorPartListFilter<T>>();

    public int Count => filters.Count;
    public EditorPartListFilter<T> this[int index] => filters[index];

    public void AddFilter(EditorPartListFilter<T> filter) => filters.Add(filter);
    public void RemoveFilter(EditorPartListFilter<T> filter) => filters.Remove(filter);

    public void FilterList(List<T> list)
    {
        foreach (var filter in filters) EditorPartListFilter<T>.FilterList(list, filter.FilterCriteria);
    }
}
