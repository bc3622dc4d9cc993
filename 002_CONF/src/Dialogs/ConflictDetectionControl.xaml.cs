using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Media.Animation;

namespace CONF.Dialogs
{
    public enum ConflictDectionItemSates
    {
        None = 8,
        Empty = 0,
        Input = 1,
        Output = 2,
        Swap = 3,
        Conflict =4
    }
}
