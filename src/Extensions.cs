/*
 * Adds a LINQ-style operator that drops elements whose key has already appeared.
 */
namespace PicApp1.Controllers
{
    using System;
    using System.Collections.Generic;

    internal static class Extensions
    {
        /// <summary>
        /// Lazily yields each element whose key HashSet.Add reports as new, so the first occurrence
        /// wins; for keys 1, 2, 1 it yields only the first two elements.
        /// </summary>
        public static IEnumerable<TSource> DistinctBy<TSource, TKey>(this IEnumerable<TSource> source, Func<TSource, TKey> keySelector)
        {
            var seenKeys = new HashSet<TKey>();
            foreach (TSource element in source)
            {
                if (seenKeys.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }


    }
}
