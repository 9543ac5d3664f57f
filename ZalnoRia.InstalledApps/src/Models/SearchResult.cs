/*
 * Base for scored matches, where a subclass keeps the matched item, an optional second item and a
 * match percentage, and the two-argument constructor leaves Item2 at its default.
 */
namespace ZalnoRia.InstalledApps.Models
{
    public abstract class SearchResult<T, T2>
    {
        protected SearchResult(T item, T2 item2, decimal matchPercent)
        {
            Item = item;
            Item2 = item2;
            MatchPercent = matchPercent;
        }

        protected SearchResult(T item, decimal matchPercent) : this(item, default(T2), matchPercent)
        {
        }

        public decimal MatchPercent { get; private set; }

        protected T Item { get; private set; }

        protected T2 Item2 { get; set; }
    }
}
