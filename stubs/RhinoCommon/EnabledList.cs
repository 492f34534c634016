// Stand-in for the CAD host's SDK: the host's list of enabled conduits or mouse callbacks, in the
// order they were enabled.
namespace Rhino
{
    internal sealed class EnabledList<T>
        where T : class
    {
        private readonly List<T> items = new List<T>();

        public bool Contains(T item) => items.Contains(item);

        public void Set(T item, bool enabled)
        {
            items.Remove(item);
            if (enabled)
            {
                items.Add(item);
            }
        }

        /// <summary>A copy, so that an item may be enabled or disabled while the list is walked.</summary>
        public List<T> Snapshot() => items.ToList();
    }
}
