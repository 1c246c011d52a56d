/*
 * Backs a page that shows a single web address. OnNavigatedTo reads the URL and title from the
 * navigation parameters, and OnNavigating and OnNavigated set and clear IsBusy. The back command
 * goes back through the navigation service on the main thread and logs any error.
 */
using System;
using Mitaro3Toolkit;
using Prism.Commands;
using Prism.Logging;
using Prism.Mvvm;
using Prism.Navigation;
using Xamarin.Forms;

namespace One.ViewModels
{
    public class WebViewPageViewModel : BindableBase, INavigationAware
    {

        private IMitaroLogger _mitaroLogger;
        
        private String _url;
        private bool _isBusy;
        private String _title;
        private DelegateCommand _onBackClickedCommand;
        /// <summary>
        /// Navigation parameter keys read by OnNavigatedTo.
        /// </summary>
        public const String NAVPARAMKEY_URL = "NAVPARAMKEY_URL";
        public const String NAVPARAMKEY_TITLE = "NAVPARAMKEY_TITLE";
        private INavigationService _navigationService;
        public string Title
        {
            get { return _title; }
            set
            {
                if (string.Equals(_title, value, StringComparison.Ordinal))
                    return;
                SetProperty(ref _title, value);
            }
        }

        public DelegateCommand OnBackClickedCommand
        {
            get => _onBackClickedCommand;
            set
            {
                if (Equals(_onBackClickedCommand, value))
                    return;
                SetProperty(ref _onBackClickedCommand, value);
            }
        }

        public string Url
        {
            get { return _url; }
            set
            {
                if (string.Equals(_url, value, StringComparison.Ordinal))
                    return;
                SetProperty(ref _url, value);
            }
        }

        public bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                if (_isBusy == value)
                    return;
                SetProperty(ref _isBusy, value);
            }
        }

        public WebViewPageViewModel(INavigationService navigationService, ILoggerFacade mitaroLogger)
        {
            _navigationService = navigationService;
            // The injected logger must be an MitaroLogger, or this cast throws.
            _mitaroLogger = ((MitaroLogger) mitaroLogger).getLogger();
            OnBackClickedCommand = new DelegateCommand(OnBackClicked);
        }
        /// <summary>
        /// The navigation runs on the main thread after this returns; a failure is logged there,
        /// not thrown to the caller.
        /// </summary>
        private void OnBackClicked()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await _navigationService.GoBackAsync(null, false, false);
                }
                catch (Exception e)
                {
                    _mitaroLogger.Error(e.Message, e);
                }
            });
        }

        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        /// <summary>
        /// With null parameters, both Title and Url keep their current values.
        /// </summary>
        public void OnNavigatedTo(INavigationParameters parameters)
        {
            if (parameters != null)
            {
                // The title falls back to "one" when the key is missing or its value is null or
                // empty; for example, a title of "" gives "one".
                if (parameters.ContainsKey(NAVPARAMKEY_TITLE))
                {
                    if (!string.IsNullOrEmpty(parameters[NAVPARAMKEY_TITLE]?.ToString()))
                    {
                        Title = parameters[NAVPARAMKEY_TITLE].ToString();
                    }
                    else
                    {
                        Title = "one";
                    }
                }
                else
                {
                    Title = "one";
                }

                // Url is replaced only when the key is present; otherwise the previous address
                // stays.
                if (parameters.ContainsKey(NAVPARAMKEY_URL))
                {
                    Url = parameters[NAVPARAMKEY_URL].ToString();
                }
            }
        }

        public void OnNavigating()
        {
            IsBusy = true;
        }

        public void OnNavigated()
        {
            IsBusy = false;
        }

        public void OnNavigatingTo(INavigationParameters parameters)
        {
        }
    }
}
