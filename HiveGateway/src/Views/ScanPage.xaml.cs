/*
 * Code-behind for a Xamarin.Forms content page that only loads its compiled XAML layout.
 */
using HiveGateway.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace HiveGateway.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScanPage : ContentPage
    {
        public ScanPage()
        {
            // Builds the XAML-declared controls, so code using named elements must come after this
            // call.
            InitializeComponent();
        }
    }
}
