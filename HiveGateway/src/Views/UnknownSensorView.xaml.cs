/*
 * Xamarin.Forms view whose only logic is loading its XAML layout.
 */
using Xamarin.Forms;

namespace HiveGateway.Views
{
    public partial class UnknownSensorView : ContentView
    {
        public UnknownSensorView()
        {
            // Builds the XAML-defined children; they don't exist before this call.
            InitializeComponent();
        }
    }
}
