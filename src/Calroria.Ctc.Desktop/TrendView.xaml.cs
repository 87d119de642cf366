using System.Windows.Controls;
namespace Calroria.Ctc.Desktop;public partial class TrendView:UserControl{public TrendView(){InitializeComponent();}}
