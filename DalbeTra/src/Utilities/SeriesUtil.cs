/*
 * Edits a target list in place until it matches a source list under the given comparer, keeping
 * target items that already line up instead of rebuilding the list. Merge walks both lists by
 * index. On a mismatch, FindNextCommonElement looks ahead in both for the nearest value they
 * share; target items before it are removed, source items before it are inserted, and the walk
 * resumes after it. Leftover source items are appended and leftover target items dropped.
 */
using System.Collections.Generic;
using System.Linq;

namespace DalbeTra.Utilities
{
    public static class SeriesUtil
    {
        public static void Merge<TType>(IList<TType> targetList, IReadOnlyList<TType> sourceList, IEqualityComparer<TType> comparer)
        {
            var targetIndex = 0;
            var sourceIndex = 0;

            while (sourceIndex < sourceList.Count)
            {
                // The target is exhausted, so every remaining source item is appended in order.
                if (targetIndex >= targetList.Count)
                {
                    for (; sourceIndex < sourceList.Count; sourceIndex++)
                    {
                        targetList.Add(sourceList[sourceIndex]);
                    }

                    return;
                }

                var sourceItem = sourceList[sourceIndex];
                var targetItem = targetList[targetIndex];

                if (!comparer.Equals(sourceItem, targetItem))
                {
                    // Example: target [A,B,C] and source [A,X,C] differ at index 1. The look-ahead
                    // returns (1,1) for C, so B is removed, X is inserted, and both indexes move
                    // past C.
                    var (targetOffset, sourceOffset) = FindNextCommonElement(targetList.Skip(targetIndex).GetEnumerator(), sourceList.Skip(sourceIndex).GetEnumerator(), comparer);

                    // targetOffset inbetweens need to be removed
                    foreach (var offsetIndex in Enumerable.Repeat(1, targetOffset))
                    {
                        targetList.RemoveAt(targetIndex);
                    }

                    // sourceOffset inbetweens need to be absorbed
                    foreach (var item in sourceList.Skip(sourceIndex).Take(sourceOffset).Reverse())
                    {
                        targetList.Insert(targetIndex, item);
                    }

                    sourceIndex += sourceOffset;
                    // After the edits the target prefix mirrors the source, so both indexes are
                    // equal again.
                    targetIndex = sourceIndex;
                }

                sourceIndex++;
                targetIndex++;
            }

            // at this point we reched the end of the source list but the target list is still longer
            while (targetIndex < targetList.Count)
            {
                targetList.RemoveAt(targetIndex);
            }
        }

        /// <summary>
        /// Advances both enumerators in step, recording each value with its offset under the
        /// comparer, and returns the offsets of the first value seen in both. Once one sequence
        /// ends, only the other advances. With no common value it returns both remaining lengths,
        /// so all remaining target items are removed and all remaining source items inserted.
        /// </summary>
        private static (int TargetOffset, int SourceOffest) FindNextCommonElement<TType>(IEnumerator<TType> first, IEnumerator<TType> second, IEqualityComparer<TType> comparer)
        {
            var firstValuesFound = new Dictionary<TType, int>(comparer);
            var secondValuesFound = new Dictionary<TType, int>(comparer);
            var firstIndex = 0;
            var secondIndex = 0;

            while (true)
            {
                var firstFailed = !first.MoveNext();
                var secondFailed = !second.MoveNext();

                // A repeated value keeps its first, nearest offset.
                if (!firstFailed && !firstValuesFound.ContainsKey(first.Current))
                {
                    firstValuesFound.Add(first.Current, firstIndex);
                }

                if (!secondFailed && !secondValuesFound.ContainsKey(second.Current))
                {
                    secondValuesFound.Add(second.Current, secondIndex);
                }

                if (firstFailed || secondFailed)
                {
                    // One or both are at their end. Next item has to match in the other sequence to
                    // qualify; when both ended on this step, nothing is left to match.
                    if (firstFailed && !secondFailed)
                    {
                        do
                        {
                            if (firstValuesFound.ContainsKey(second.Current))
                            {
                                return (firstValuesFound[second.Current], secondIndex);
                            }

                            secondIndex++;
                        } while (second.MoveNext());
                    }
                    else if (!firstFailed)
                    {
                        do
                        {
                            if (secondValuesFound.ContainsKey(first.Current))
                            {
                                return (firstIndex, secondValuesFound[first.Current]);
                            }

                            firstIndex++;
                        } while (first.MoveNext());
                    }

                    return (firstIndex, secondIndex);
                }
                else
                {
                    // Each side's current item is checked against everything already seen on the
                    // other side, so a match is found as soon as its farther element is reached.
                    if (firstValuesFound.ContainsKey(second.Current))
                    {
                        return (firstValuesFound[second.Current], secondIndex);
                    }

                    if (secondValuesFound.ContainsKey(first.Current))
                    {
                        return (firstIndex, secondValuesFound[first.Current]);
                    }

                    firstIndex++;
                    secondIndex++;
                }
            }
        }
    }
}
