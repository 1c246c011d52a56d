/*
 * Handles a tap on a user's image by navigating to UserInformationPage, passing the tapped UserDto
 * under UserInformationPageViewModel.PARAM_USERINFO.
 */
using System;
using One.Dto;
using Prism.Mvvm;
using Prism.Navigation;
using Xamarin.Forms;

namespace One.ViewModels
{
    public class LeftViewCellViewModel : BindableBase
    {
        private INavigationService _navigationService;
        public LeftViewCellViewModel(INavigationService navigationService)
        {
            _navigationService = navigationService;
        }
        /// <summary>
        /// async void, so callers cannot await the navigation; a null user is ignored.
        /// </summary>
        public async void OnImageClicked(UserDto selectedUserDto)
        {
            if (selectedUserDto == null)
                return;
            NavigationParameters parameters = new NavigationParameters
            {
                {UserInformationPageViewModel.PARAM_USERINFO, selectedUserDto}
            };
            await _navigationService.NavigateAsync("UserInformationPage", parameters);
        }
    }
}
