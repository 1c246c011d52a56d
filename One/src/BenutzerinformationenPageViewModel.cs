/*
 * View model for a page listing user information as title/value pairs, with a back command. The
 * constructor resolves the logger, creates the command and fills Infos once from
 * CurrentUserManager. OnBackClicked navigates back on the main thread and logs any navigation
 * failure.
 */
using Mitaro3Toolkit;
using Prism.Commands;
using Prism.Logging;
using Prism.Mvvm;
using Prism.Navigation;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace One
{
    public class BenutzerinformationenPageViewModel : BindableBase
    {
        //logger
        IMitaroLogger _mitaroLogger;
        //navigation
        private INavigationService _navigationService;

        public DelegateCommand _onBackClickedCommand;

        private List<OptionenBenutzerinformationenDto> _infos;
        /// <summary>
        /// Bound list of entries. Assigning the same reference returns early and raises no change
        /// notification.
        /// </summary>
        public List<OptionenBenutzerinformationenDto> Infos
        {
            get { return _infos; }
            set
            {
                if (Equals(Infos, value))
                    return;

                SetProperty(ref _infos, value);
            }
        }

        /// <summary>
        /// The command is assigned once in the constructor. The setter only notifies when a
        /// different instance is assigned.
        /// </summary>
        public DelegateCommand OnBackClickedCommand
        {
            get { return _onBackClickedCommand; }
            set
            {
                if (Equals(_onBackClickedCommand, value))
                    return;

                SetProperty(ref _onBackClickedCommand, value);
            }
        }
        /// <summary>
        /// The logger cast assumes an MitaroLogger; any other ILoggerFacade throws
        /// InvalidCastException here.
        /// </summary>
        public BenutzerinformationenPageViewModel(ILoggerFacade mitaroLogger, ISetting setting, INavigationService navigationService)
        {
            _navigationService = navigationService;
            // The unwrapped logger is the one OnBackClicked later uses to report navigation
            // errors.
            _mitaroLogger = ((MitaroLogger)mitaroLogger).getLogger();
            OnBackClickedCommand = new DelegateCommand(OnBackClicked);
            // Runs at construction, so the current user and push token must already be available
            // from CurrentUserManager.Instance when the view model is created.
            FillInfos();
        }

        /// <summary>
        /// Builds a new list with exactly two entries, in order: the open id, then the push
        /// notification token. Items are added after the list is assigned, and List&lt;T&gt; raises
        /// no change notifications, so the values must be in place before a view reads Infos.
        /// </summary>
        void FillInfos()
        {
            Infos = new List<OptionenBenutzerinformationenDto>();
            OptionenBenutzerinformationenDto info = new OptionenBenutzerinformationenDto();
            info.Titel = "Open Id";
            // Throws NullReferenceException if the manager instance or its CurrentUser is null.
            info.Bezeichnung = CurrentUserManager.Instance.CurrentUser.openId;
            Infos.Add(info);

            info = new OptionenBenutzerinformationenDto();
            info.Titel = "Push Notification Token";
            info.Bezeichnung = CurrentUserManager.Instance.PushNotificationToken;
            Infos.Add(info);
        }

        void OnBackClicked()
        {
            // Navigation is marshalled onto the UI thread. Exceptions from GoBackAsync are caught
            // inside the async lambda, so they are logged rather than lost.
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await _navigationService.GoBackAsync();
                }
                catch (Exception e)
                {
                    _mitaroLogger.Error(e.Message,e);
                }
            });
        }
    }
}
