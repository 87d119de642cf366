using System.Windows.Controls;

namespace Calroria.Ctc.Desktop;

public partial class HubMonitorView : UserControl { public HubMonitorView() => InitializeComponent(); }
