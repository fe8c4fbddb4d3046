namespace JebJebGo.Core
{
    /// <summary>
    /// The parts by index, as both engines read them: index i is the i-th part of the copy it was built from.
    /// </summary>
    public sealed class PartSnapshot
    {
        internal readonly PartInput[] Parts;

        /// <summary>
        /// Set by SmartSearchEngine.Prepare. Kept here, not in the engine, so a Prepare for a newer
        /// snapshot never disturbs a search still running on this one.
        /// </summary>
        internal int[][] TitleWordStarts;

        PartSnapshot(PartInput[] parts)
        {
            Parts = parts;
        }

        public static PartSnapshot Build(PartInput[] parts)
        {
            return new PartSnapshot(parts);
        }
    }
}
