/*
 * Navigation page whose two constructors, with or without a root page, both load the XAML and then
 * apply the same back-button, bar-colour and title settings.
 */
namespace One.Views
{
    [Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class OneNavigationPage : Xamarin.Forms.NavigationPage
    {
        public OneNavigationPage()
        {
            InitializeComponent();
            baseInit();
        }

        public OneNavigationPage(Xamarin.Forms.Page root) : base(root)
        {
            InitializeComponent();
            baseInit();
        }

        /// <summary>
        /// Shared by both constructors so each page is styled identically.
        /// </summary>
        private void baseInit()
        {
            Xamarin.Forms.NavigationPage.SetBackButtonTitle(this, "Zurück");
            Xamarin.Forms.NavigationPage.SetHasBackButton(this, true);
            // Application-wide resources supply both bar colours, so these keys must exist and
            // hold Color values before this page is built.
            this.BarBackgroundColor = (Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["navBarBackgroundColor"];
            this.BarTextColor = (Xamarin.Forms.Color)Xamarin.Forms.Application.Current.Resources["navBarTextColor"];
            this.Title = AppResources.aktive_chats;
        }

        public bool ClearNavigationStackOnNavigation => true;

    }
}
