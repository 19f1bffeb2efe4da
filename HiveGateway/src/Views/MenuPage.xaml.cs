/*
 * Side menu that replaces the app's detail page when an entry is tapped and highlights the entry
 * for the page shown. A tap runs SelectCommand with a page Type, builds a new instance inside a
 * navigation page, closes the menu and recolors the entries. Highlighting is also refreshed each
 * time the menu appears.
 */
using System;
using System.Linq;
using System.Reactive;
using System.Windows.Input;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace HiveGateway.Views
{
    public partial class MenuPage : ContentPage
    {
        public ICommand SelectCommand { get; private set; }

        public Xamarin.Forms.MasterDetailPage MasterDetail =>
            Application.Current.MainPage as Xamarin.Forms.MasterDetailPage;
        public Xamarin.Forms.NavigationPage NavigationPage =>
            MasterDetail?.Detail as Xamarin.Forms.NavigationPage;

        #region  Constructors

        public MenuPage()
        {
            InitializeComponent();

            // The parameter must be a Page subtype with a public parameterless constructor, or the
            // creation or cast throws. If the main page is not a master-detail page, a tap does
            // nothing.
            SelectCommand = new Command<Type>(type =>
            {
                var page = MasterDetail;
                if (page != null)
                {
                    page.Detail = new NavigationPage((Page)Activator.CreateInstance(type));
                    page.IsPresented = false;
                    UpdateSelected();
                }
            });

            // Binding the page to itself lets the XAML cells reach SelectCommand.
            BindingContext = this;
        }

        #endregion  Constructors

        #region  Overrides
        protected override void OnAppearing()
        {
            base.OnAppearing();

            UpdateSelected();
        }
        #endregion  Overrides
        #region  Private Methods

        private void UpdateSelected()
        {
            // CurrentPage is the top of the stack, so if another page was pushed on top, that
            // page's type decides the highlight.
            var type = NavigationPage?.CurrentPage?.GetType();
            foreach (var cell in secMenu.OfType<TextCell>())
            {
                var commandType = cell.CommandParameter as Type;
                if (commandType == type)
                {
                    cell.TextColor = Color.White;
                    continue;
                }

                // Clearing the value, rather than setting a color, returns the cell to its default
                // or styled color.
                cell.ClearValue(TextCell.TextColorProperty);
            }
        }

        #endregion  Private Methods
    }
}
