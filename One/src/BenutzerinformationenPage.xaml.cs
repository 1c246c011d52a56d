/*
 * Code-behind for a page that hides its navigation bar and forwards its back tap to the bound view
 * model's back command.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Prism.Navigation;
using Prism.Mvvm;

namespace One
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BenutzerinformationenPage : ContentPage
    {
        public BenutzerinformationenPage()
        {
            InitializeComponent();
            NavigationPage.SetHasNavigationBar(this, false);
        }

        BenutzerinformationenPageViewModel ViewModel
        {
            // Yields null when the binding context is unset or of another type.
            get { return BindingContext as BenutzerinformationenPageViewModel; }
        }

        void Handle_BackTapped(object sender, System.EventArgs e)
        {
            ViewModel.OnBackClickedCommand.Execute();
        }
    }
}
