/*
 * Xamarin.Forms content view whose whole layout comes from XAML compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace HiveGateway.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class InternalSensorView : ContentView
	{
		public InternalSensorView ()
		{
			// Child elements declared in the XAML exist only after this call.
			InitializeComponent ();
		}
	}
}
