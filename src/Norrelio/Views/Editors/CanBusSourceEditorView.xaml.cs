/*
 * Code-behind for the CAN bus source editor view, which only loads its XAML.
 */
using System.Windows.Controls;

namespace Norrelio.Views.Editors;

public partial class CanBusSourceEditorView : UserControl
{
    public CanBusSourceEditorView()
    {
        InitializeComponent();
    }
}
