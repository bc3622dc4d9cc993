/*
 * Defines the states a conflict-table cell can take and a row type that pairs an index with an
 * observable list of those states, so a bound view sees cell changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Animation;

namespace CONF.Dialogs
{
    public enum ConflictDectionItemSates
    {
        /// <summary>
        /// None is 8 while the other states run 0 to 4, so None is not the lowest value.
        /// </summary>
        None = 8,
        Empty = 0,
        Input = 1,
        Output = 2,
        Swap = 3,
        Conflict =4
    }

    /// <summary>
    /// 冲突检测表的一行：起始地址与16个字节的状态
    /// </summary>
    public class ConflictDectionItem
    {
        public int Index { get; set; }

        public System.Collections.ObjectModel.ObservableCollection<ConflictDectionItemSates> Items { get; set; }
    }
}
