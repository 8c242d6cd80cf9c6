/*
 * Empties a BlockingCollection by taking items until TryTake reports none left, without marking
 * adding complete.
 */
using System.Collections.Concurrent;

namespace IXRIRIX.Common.Extensions
{
    public static class BlockingCollectionExtensions
    {
        public static void Clear<T>(this BlockingCollection<T> collection)
        {
            while (collection.TryTake(out _))
            {
            }
        }
    }
}
