// Stand-in for MahApps.Metro, written from what this program's code calls, not the real library.

using System.Windows;

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A plain WPF window. The program sets and calls only members inherited from
    /// <see cref="Window"/>, so nothing MahApps-specific is provided.
    /// </summary>
    public class MetroWindow : Window
    {
    }
}
