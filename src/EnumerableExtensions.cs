using System.Collections.Generic;
using System.Linq;

namespace EnumerableExtensions
{
    public static class PaginationExtensions
    {
        /// <summary>
        /// Splits the sequence into consecutive pages of the given size; the last page may be
        /// shorter.
        /// </summary>
        public static IEnumerable<T[]> Paginate<T>(this IEnumerable<T> source, int size) => source.Chunk(size);
    }
}
