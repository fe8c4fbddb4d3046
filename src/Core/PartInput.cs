namespace JebJebGo.Core
{
    /// <summary>
    /// One part's searchable fields, copied on the main thread so the worker never reads a live part.
    /// </summary>
    public sealed class PartInput
    {
        internal readonly string Name, Tags, Title, Manufacturer;
        internal readonly bool NoCategory;

        public PartInput(string name, string tags, bool noCategory, string title, string manufacturer)
        {
            Name = name;
            Tags = tags;
            NoCategory = noCategory;
            Title = title;
            Manufacturer = manufacturer;
        }
    }
}
