using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform;
using LorbeNex.Core;

namespace LorbeNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Values are implicit, 0 to 4 in order; reordering renumbers them.
    /// </summary>
    private enum Tab { Display, Enhancements, Controls, Audio, GameFiles }
}
