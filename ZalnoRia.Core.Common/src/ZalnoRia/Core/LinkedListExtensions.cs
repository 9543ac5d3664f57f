using System.Collections.Generic;
using System.Linq;

namespace ZalnoRia.Core;

/// <summary>
/// Extensions for LinkedList that look up nodes validated against a base type, working around the
/// lack of base type validation in the standard LinkedList type. Useful for simplified
/// handling of many different values.
/// </summary>
public static class LinkedListExtensions
{
    /// <summary>
    /// Find a specific node type - this method makes sure the target node is of type T
    /// </summary>
    /// <typeparam name="T">Type to search for.</typeparam>
    /// <typeparam name="TNode">Base type to be searched.</typeparam>
    /// <param name="linkedList"></param>
    /// <returns></returns>
    public static LinkedListNode<TNode> Get<T, TNode>(this LinkedList<TNode> linkedList)
    {
        // Returns the single element of type T. SingleOrDefault throws if more than one matches.
        var target = linkedList.OfType<T>().Cast<TNode>().SingleOrDefault();
        if (target != null)
            return linkedList.Find(target);

        return null;
    }

    /// <summary>
    /// Find a specific node type
    /// </summary>
    /// <typeparam name="TNode">Type to search for.</typeparam>
    /// <param name="linkedList"></param>
    /// <param name="page"></param>
    /// <returns></returns>
    public static LinkedListNode<TNode> Get<TNode>(this LinkedList<TNode> linkedList, TNode page)
    {
        // Value equality via object.Equals; more than one equal element makes SingleOrDefault
        // throw.
        var target = linkedList.SingleOrDefault(x => Equals(x, page));
        if (target != null)
            return linkedList.Find(target);

        return null;
    }
}
