/*
 * Code-behind for a Xamarin.Forms content view whose XAML is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace HiveGateway.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ExternalSensorView : ContentView
	{
		public ExternalSensorView()
		{
			// Builds the XAML-declared controls, so it must run before any named element is used.
			InitializeComponent();
		}
	}
}
