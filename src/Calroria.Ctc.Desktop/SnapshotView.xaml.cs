/*
 * Code-behind for the snapshot view; it only loads the XAML layout.
 */
namespace Calroria.Ctc.Desktop;

/// <summary>Interaction logic for SnapshotView.xaml</summary>
public partial class SnapshotView : System.Windows.Controls.UserControl
{
    public SnapshotView()
    {
        InitializeComponent();
    }
}
