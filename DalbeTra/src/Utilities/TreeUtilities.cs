/*
 * Flattens small subtrees in place. Any child whose subtree has fewer than threshold leaves is
 * replaced by those leaves at its own position in the parent's list. FlattenInternal works
 * bottom-up and returns the leaves under each node, which decides whether the parent replaces that
 * node.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalbeTra.Utilities
{
    public static class TreeUtilities
    {
        public static void Flatten<TType>(TType rootNode, Func<TType, IList<TType>> childrenProvider, int threshold)
        {
            // Every subtree has at least one leaf, so a threshold of 1 or less could never flatten
            // anything.
            if (threshold <= 1)
            {
                return;
            }

            FlattenInternal(rootNode, childrenProvider, threshold);
        }

        private static IList<TType> FlattenInternal<TType>(TType node, Func<TType, IList<TType>> childrenProvider, int threshold)
        {
            var children = childrenProvider.Invoke(node);

            if (!children.Any())
            {
                return new[] { node };
            }

            var leafChildren = new List<TType>();

            // Iterates over a copy because children is edited during the loop.
            foreach (var child in children.ToArray())
            {
                var flattenedChildren = FlattenInternal(child, childrenProvider, threshold);

                // Example with threshold 3: a child with leaves x and y is replaced by x, y, while
                // a leaf child yields only itself and stays in place.
                if (flattenedChildren.Count < threshold)
                {
                    var index = children.IndexOf(child);
                    children.RemoveAt(index);

                    foreach (var flattenedChild in flattenedChildren)
                    {
                        children.Insert(index++, flattenedChild);
                    }
                }

                // All leaves count toward the parent's total, whether or not this child was
                // flattened.
                leafChildren.AddRange(flattenedChildren);
            }

            return leafChildren;
        }
    }
}
