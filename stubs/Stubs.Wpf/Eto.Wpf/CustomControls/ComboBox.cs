// Stands in for Eto.Platform.Wpf (Eto.Wpf.CustomControls.ComboBox): the WPF combo box that Eto's
// drop-down handlers build on.
using swc = System.Windows.Controls;

namespace Eto.Wpf.CustomControls
{
	public class ComboBox : swc.ComboBox
	{
	}
}
