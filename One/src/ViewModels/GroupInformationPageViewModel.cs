/*
 * Supplies the view model for the group information page in a carousel. Its services do not come
 * from the constructor: they are copied from the page item passed to OnPageItemChanged. That
 * method must therefore run before AddImage or OnBackClicked are used. Choosing an image goes
 * through an action sheet to the camera or the gallery. Each of those checks device support and an
 * existing permission, then stores the media file and its path on the shared page item.
 */
using System;
using Mitaro3Toolkit;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace One.ViewModels
{
    public class GroupInformationPageViewModel : BindableBase, INavigationAware, IPageNavigationAware
    {
        /// <summary>
        /// Not readonly: these fields stay null until OnPageItemChanged copies the services from
        /// the page item.
        /// </summary>
        private IMitaroLogger _mitaroLogger;
        private IPageDialogService _dialogService;
        private IWebsocketManager _websocketManager;
        private IEventAggregator _eventAggregator;
        private INavigationService _navigationService;

        private GroupCarouselViewPageItem _pageItem;
        private readonly IChatManager _chatManager;

        public GroupCarouselViewPageItem PageItem
        {
            get => _pageItem;
            set
            {
                if (Equals(_pageItem, value))
                {
                    return;
                }

                SetProperty(ref _pageItem, value);
            }
        }

        public GroupInformationPageViewModel()
        {
            _chatManager = ChatManager.Instance;
        }

        /// <summary>
        /// Cancelling or dismissing the sheet returns neither title, so nothing happens; the null
        /// argument means the sheet has no destructive button.
        /// </summary>
        private async void AddImage()
        {
            var action = await _dialogService.DisplayActionSheetAsync(
                AppResources.dateiquelle,
                AppResources.abbrechen,
                null,
                AppResources.kamera,
                AppResources.gallerie);
            if (action == AppResources.kamera)
            {
                // Neither photo method is awaited, so AddImage returns as soon as the chosen
                // method reaches its first await.
                TakePhoto();
            }
            else if (action == AppResources.gallerie)
            {
                PickPhoto();
            }
        }

        private async void PickPhoto()
        {
            await CrossMedia.Current.Initialize();

            if (!CrossMedia.Current.IsPickPhotoSupported)
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.no_camera, "OK");

                return;
            }
            // The permission is only checked, never requested; if it is not already granted, the
            // user sees the "Berechtigung benötigt" alert and nothing is picked.
            var permissionStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Photos);
            if (permissionStatus == PermissionStatus.Granted)
            {
                // A cancelled pick returns null, so GroupMediaFile is overwritten with null while
                // ImageButtonAddGroup keeps any earlier path.
                PageItem.GroupMediaFile = await CrossMedia.Current.PickPhotoAsync();

                if (PageItem.GroupMediaFile == null)
                    return;

                PageItem.ImageButtonAddGroup = PageItem.GroupMediaFile.Path;
            }
            else
            {
                await _dialogService.DisplayAlertAsync("Berechtigung benötigt", "Um diese Funktion benutzen zu können, müssen Sie die entsprechende Berechtigung vergeben.", "OK");
            }
        }

        private async void TakePhoto()
        {
            await CrossMedia.Current.Initialize();

            // Both the camera hardware and photo capture must be available; either one missing
            // ends in the no_camera alert.
            if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.no_camera, "OK");

                return;
            }

            var permissionStatus = await CrossPermissions.Current.CheckPermissionStatusAsync(Permission.Camera);
            if (permissionStatus == PermissionStatus.Granted)
            {
                // The name is "one" plus a 14-digit yyyyMMddHHmmss local timestamp plus ".jpg", so
                // two photos taken in the same second get the same name. DateTime.Now is already
                // local, so ToLocalTime leaves it unchanged.
                PageItem.GroupMediaFile = await CrossMedia.Current.TakePhotoAsync(new StoreCameraMediaOptions
                {
                    SaveToAlbum = true,
                    Directory = "One",
                    Name = "one" + DateTime.Now.ToLocalTime().ToString("yyyyMMddHHmmss") + ".jpg"
                });

                if (PageItem.GroupMediaFile == null)
                    return;

                PageItem.ImageButtonAddGroup = PageItem.GroupMediaFile.Path;
            }
            else
            {
                await _dialogService.DisplayAlertAsync("Berechtigung benötigt", "Um diese Funktion benutzen zu können, müssen Sie die entsprechende Berechtigung vergeben.", "OK");
            }
        }

        /// <summary>
        /// A null item is ignored and the previous state kept. Each non-null item forces the
        /// "Speichern" title, gets a new AddImageCommand and has its event time reset to now.
        /// </summary>
        public void OnPageItemChanged(GroupCarouselViewPageItem pageItem)
        {
            if (pageItem == null)
            {
                return;
            }

            PageItem = pageItem;
            PageItem.SelectedSegmentedButtonTitle = "Speichern";

            _dialogService = PageItem.dialogService;
            // Same MitaroLogger cast as in the carousel view models; any other logger type throws
            // here.
            _mitaroLogger = ((MitaroLogger)PageItem.mitaroLogger).getLogger();
            _websocketManager = PageItem.websocketManager;
            _eventAggregator = PageItem.eventAggregator;
            _navigationService = PageItem.navigationService;
            PageItem.AddImageCommand = new DelegateCommand(AddImage);

            PageItem.Ereigniszeitpunkt = DateTime.Now;
            // Splits the current time into a time-of-day value; for example, 14:30:05 on any date
            // gives a TimeSpan of 14:30:05 for a separate time picker.
            PageItem.EreigniszeitpunktTime = PageItem.Ereigniszeitpunkt.TimeOfDay;
        }

        public void OnAppearing()
        {

        }

        public void OnDisappearing()
        {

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

        /// <summary>
        /// Uses _navigationService and _mitaroLogger, which are only set once OnPageItemChanged has
        /// run. Navigation runs on the main thread, and failures are logged, not shown.
        /// </summary>
        public void OnBackClicked()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    await _navigationService.GoBackAsync(null, false, false);
                }
                catch (Exception ex)
                {
                    _mitaroLogger.Error(ex.Message, ex);
                }
            });
        }
    }
}
