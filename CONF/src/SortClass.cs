/*
 * Sorts a list in place through LINQ OrderBy, which is stable, and supplies a comparer that orders
 * commands by their type number.
 */
using System.Collections.Generic;
using System.Linq;

namespace CONF
{
    /// <summary>
    /// 稳定排序：比较相等的项保持原有顺序
    /// </summary>
    public static class SortClass<T>
    {
        public static void Sort(List<T> list, IComparer<T> comparer)
        {
            List<T> sorted = list.OrderBy(item => item, comparer).ToList();
            // Clearing and refilling keeps the same list instance, so every holder of the
            // reference sees the new order.
            list.Clear();
            list.AddRange(sorted);
        }
    }

    /// <summary>
    /// 按指令类型比较
    /// </summary>
    public class Compairator : IComparer<Command>
    {
        public int Compare(Command x, Command y)
        {
            return x.type.CompareTo(y.type);
        }
    }
}
