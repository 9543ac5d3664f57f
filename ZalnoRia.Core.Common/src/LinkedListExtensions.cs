public static class LinkedListExtensions
{
    /// <summary>
    /// Finds and returns last added Node of type T from list, or null if not found.
    /// <example>
    /// linkedList.Get(page);
    /// </example>
    /// </summary>
    /// <typeparam name="T">Type to find</typeparam>
    /// <typeparam name="TNode">Node type</typeparam>
    /// <param name="linkedList">LinkedList to seach in.</param>
    /// <returns>Found Node or null, if not found.</returns>
    public static LinkedListNode<TNode>? Get<T, TNode>(this LinkedList<TNode> linkedList)
    {
        // LastOrDefault picks the last item of type T when the list holds more than one.
        var item = linkedList.OfType<T>().Cast<TNode>().LastOrDefault();
        if (item != null)
        {
            return linkedList.FindLast(item);
        }

        return null;
    }

    /// <summary>
    /// Finds and returns last added page from list, or null if not found.
    /// </summary>
    /// <typeparam name="TNode">Node type</typeparam>
    /// <param name="linkedList">LinkedList to seach in.</param>
    /// <returns>Found Node or null, if not found.</returns>
    public static LinkedListNode<TNode>? Get<TNode>(this LinkedList<TNode> linkedList, TNode page)
    {
        // Equality uses object.Equals, and two equal items make SingleOrDefault throw.
        var item = linkedList.SingleOrDefault(x => Equals(x, page));
        if (item != null)
        {
            return linkedList.Find(item);
        }
        
        return null;
    }
}
