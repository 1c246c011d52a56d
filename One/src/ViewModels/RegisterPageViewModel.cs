/*
 * Backs a registration page: RegistrationSuccess is a bindable flag, and CloseCommand runs
 * CloseWebView. That method leaves the page through Prism navigation and tells the previous page
 * whether registration succeeded. The navigation callbacks do nothing.
 */
using Prism.Mvvm;
using Prism.Navigation;
using Xamarin.Forms;

namespace One.ViewModels
{
    public class RegisterPageViewModel : BindableBase, INavigationAware
    {
        private bool _registration;

        Prism.Commands.DelegateCommand _closeCommand;
        readonly INavigationService _navigationService;

        public bool RegistrationSuccess
        {
            get { return _registration; }
            set
            {
                // The change is announced only when the flag actually differs.
                if (_registration == value) return;
                _registration = value;
                OnPropertyChanged(nameof(RegistrationSuccess));
            }
        }
        public Prism.Commands.DelegateCommand CloseCommand
        {
            get { return _closeCommand; }
            set
            {
                if (Equals(_closeCommand, value)) return;
                SetProperty(ref _closeCommand, value);
            }
        }

        public RegisterPageViewModel(INavigationService navigationService)
        {
            _navigationService = navigationService;

            CloseCommand = new Prism.Commands.DelegateCommand(CloseWebView);
        }

        public void CloseWebView()
        {
            // Empty parameters are sent when registration did not succeed; only on success does
            // the previous page receive the "RegistrationSuccess" key, so its presence alone
            // signals the outcome.
            NavigationParameters navigationParameter = new NavigationParameters();
            if (RegistrationSuccess)
            {
                navigationParameter = new NavigationParameters
                {
                    { "RegistrationSuccess", "RegistrationSuccess" }
                };
            }

            // Going back is dispatched to the main thread, and the arguments request modal,
            // animated back navigation.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await _navigationService.GoBackAsync(navigationParameter, true, true);
            });
        }
        
        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        public void OnNavigatedTo(INavigationParameters parameters)
        {
        }

        public void OnNavigatingTo(INavigationParameters parameters)
        {
        }
    }
}
