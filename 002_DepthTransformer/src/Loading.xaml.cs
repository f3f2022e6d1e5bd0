/*
 * Code-behind for a WPF window whose layout is defined in XAML.
 */
namespace DepthTransformer
{
	using System.Windows;
	using System.Windows.Threading;

	public partial class Loading : Window
	{
		public Loading()
		{
			// Builds the XAML-defined elements, so it must run before they are used.
			InitializeComponent();
		}
	}
}
