/*
 * Supplies a total item count and fetches items in index ranges.
 */
using System.Collections.Generic;

namespace GarvoNia.Common.Collections
{
    public interface IItemsProvider<T>
    {
        int FetchCount();

        IList<T> FetchRange(int startIndex, int count);
    }
}
