/*
 * Backs the detail view of one news item, handed in under the "NewsDto" navigation parameter.
 * OnNavigatingTo fills the project group's users first, then starts CreateCommentList, which reads
 * those users to attach an author to each stored comment, and sets the like and comment counters
 * from the item's string fields. Liking toggles the flag and counter, saves the item locally, then
 * calls the server; sending a comment shows it at once and then posts it. Both actions broadcast
 * through MessagingCenter ("NewsLiked", "NewsCommented") so NewsPageViewModel can update its own
 * copy of the item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Mitaro3Toolkit;
using Plugin.Media;
using Prism.Commands;
using Prism.Logging;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Xamarin.Forms;

namespace One
{
    /// <summary>
    /// Each public setter below returns early when the value is unchanged, so assigning the same
    /// value again raises no change notification.
    /// </summary>
    public class NewsDetailPageViewModel : BindableBase, INavigationAware
    {
        DelegateCommand _sendCommentCommand;

        int _newsLikesCounter;
        string _commentText;

        string _latestNewsTitle;
        string _newsCategory;
        NewsDto _news;
        ISqliteHelper _dbHelper;
        int _newsCommentsCounter;

        IChatRestful _chatRestful;
        IWidgetRestful _widgetRestful;
        ICurrentUserManager _currentUserManager;
        IUserinfoManager _userinfoManager;

        INavigationService _navigationService;
        IMitaroLogger _mitaroLogger;
        IPageDialogService _dialogService;
        string _benutzerBild;

        ObservableCollection<NewsCommentDto> _commentList;
        double _collectionViewHeight;

        /// <summary>
        /// Authors of comments on news whose category has a ProjectGroupId. OnNavigatingTo fills it
        /// only when the internet is available, and only with entries whose user is not null.
        /// </summary>
        List<UserDto> _usersInProjectGroup;
        List<UserDto> usersInProjectGroup
        {
            get => _usersInProjectGroup;
            set
            {
                if (Equals(usersInProjectGroup, value))
                {
                    return;
                }
                _usersInProjectGroup = value;
                OnPropertyChanged(nameof(usersInProjectGroup));
            }
        }
        public double CollectionViewHeight
        {
            get => _collectionViewHeight;
            set
            {
                if (_collectionViewHeight == value)
                {
                    return;
                }
                SetProperty(ref _collectionViewHeight, value);
            }
        }
        DelegateCommand _onNewsLikedCommand;
        public DelegateCommand OnNewsLikedCommand
        {
            get => _onNewsLikedCommand;
            set
            {
                if (Equals(_onNewsLikedCommand, value))
                {
                    return;
                }
                _onNewsLikedCommand = value;
                OnPropertyChanged(nameof(OnNewsLikedCommand));
            }
        }
        DelegateCommand _onBackClickedCommand;
        public DelegateCommand OnBackClickedCommand
        {
            get => _onBackClickedCommand;
            set
            {
                if (Equals(_onBackClickedCommand, value))
                {
                    return;
                }
                _onBackClickedCommand = value;
                OnPropertyChanged(nameof(OnBackClickedCommand));
            }
        }

        public NewsDto News
        {
            get => _news;
            set
            {
                if (Equals(_news, value))
                {
                    return;
                }
                SetProperty(ref _news, value);
            }
        }



        public int NewsLikesCounter
        {
            get => _newsLikesCounter;
            set
            {
                if (_newsLikesCounter == value)
                {
                    return;
                }
                SetProperty(ref _newsLikesCounter, value);
            }
        }

        public int NewsCommentsCounter
        {
            get => _newsCommentsCounter;
            set
            {
                if (_newsCommentsCounter == value)
                {
                    return;
                }
                SetProperty(ref _newsCommentsCounter, value);
            }
        }
        public string BenutzerBild
        {
            get => _benutzerBild;
            set
            {
                if (string.Equals(_benutzerBild, value, StringComparison.Ordinal))
                {
                    return;
                }
                SetProperty(ref _benutzerBild, value);
            }
        }
        public ObservableCollection<NewsCommentDto> CommentList
        {
            get => _commentList;
            set
            {
                if (Equals(CommentList, value))
                {
                    return;
                }
                SetProperty(ref _commentList, value);
            }
        }

        public string CommentText
        {
            get => _commentText;
            set
            {
                if (string.Equals(_commentText, value, StringComparison.Ordinal))
                {
                    return;
                }
                SetProperty(ref _commentText, value);
            }
        }

        bool _isNewsLiked;
        public bool IsNewsLiked
        {
            get => _isNewsLiked;
            set
            {
                if (_isNewsLiked == value)
                {
                    return;
                }
                _isNewsLiked = value;
                OnPropertyChanged(nameof(LikeImage));
                OnPropertyChanged(nameof(IsNewsLiked));
            }
        }

        /// <summary>
        /// Image resource name for the like button, derived from IsNewsLiked. It has no field of
        /// its own, so the IsNewsLiked setter raises a change for it as well.
        /// </summary>
        public string LikeImage
        {
            get
            {
                if (!IsNewsLiked)
                {
                    return "ic_like_transparent";
                }
                else
                {
                    return "ic_like_white";
                }
            }
        }

        public DelegateCommand SendCommentCommand { get => _sendCommentCommand; set { if (Equals(_sendCommentCommand, value)) return; SetProperty(ref _sendCommentCommand, value); } }

        /// <summary>
        /// The logger parameter is cast to MitaroLogger, so an injected logger of another type
        /// throws InvalidCastException here. The commands are bound to their handlers once, and the
        /// current-user and user-info managers are taken from their shared instances instead of
        /// being injected.
        /// </summary>
        public NewsDetailPageViewModel(ISqliteHelper dbHelper, IChatRestful chatRestful, IWidgetRestful widgetRestful, INavigationService navigationService, ILoggerFacade mitaroLogger, IPageDialogService dialogService)
        {
            _widgetRestful = widgetRestful;
            _chatRestful = chatRestful;
            _dbHelper = dbHelper;
            _navigationService = navigationService;
            _mitaroLogger = ((MitaroLogger)mitaroLogger).getLogger();
            OnBackClickedCommand = new DelegateCommand(BackClicked);
            SendCommentCommand = new DelegateCommand(SendComment);
            OnNewsLikedCommand = new DelegateCommand(OnNewsLiked);
            _currentUserManager = CurrentUserManager.Instance;
            _userinfoManager = UserinfoManager.Instance;
            _dialogService = dialogService;
        }

        /// <summary>
        /// Navigates back on the main thread without parameters; a navigation failure is only
        /// logged and the page stays open.
        /// </summary>
        async void BackClicked()
        {
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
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
        /// <summary>
        /// Offline, only an alert is shown and nothing changes. Otherwise the like is toggled: a
        /// liked item with a counter of 5 becomes unliked with counter 4 and Likes "4", is saved to
        /// the local database, and then DeleteNewsLike is called. The unliked case adds 1 and calls
        /// SaveNewsLike. Local state and the database are updated before the server call.
        /// </summary>
        async void OnNewsLiked()
        {
            if (!CommonUtils.isInternetAvailable())
            {
                await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
                return;
            }
            else
            {
                if (IsNewsLiked)
                {
                    IsNewsLiked = false;
                    News.IsLiked = false;
                    NewsLikesCounter -= 1;
                    News.Likes = NewsLikesCounter.ToString();
                    await _dbHelper.SaveNewsDto(News);
                    await _widgetRestful.DeleteNewsLike(News.Id);
                }
                else
                {
                    IsNewsLiked = true;
                    News.IsLiked = true;
                    NewsLikesCounter += 1;
                    News.Likes = NewsLikesCounter.ToString();
                    await _dbHelper.SaveNewsDto(News);
                    await _widgetRestful.SaveNewsLike(News.Id);
                }
                // Sends the same News object that was just changed, so subscribers can copy its
                // Likes and IsLiked onto their entry with the matching Id.
                MessagingCenter.Send<NewsDetailPageViewModel, NewsDto>(this, "NewsLiked", News);
                RaisePropertyChanged("LikeImage");
            }
        }
        /// <summary>
        /// Does nothing when CommentText is null or empty. Offline, the alert is raised on the main
        /// thread and the typed text is kept.
        /// </summary>
        async void SendComment()
        {
            if (!CommonUtils.isInternetAvailable())
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
                });
                return;
            }
            if (!string.IsNullOrEmpty(CommentText))
            {
                // The author is the current user, so the new comment shows with its picture at
                // once, without the lookups CreateCommentList does for stored comments.
                NewsCommentDto newComment = new NewsCommentDto
                {
                    CommentValue = CommentText,
                    NewsId = News.Id,
                    UserForComment = _currentUserManager.CurrentUser,
                    UserId = _currentUserManager.CurrentUser.userinfoDto.UserId
                };
                // CommentList is set by CreateCommentList, which assigns an empty collection when
                // there are no stored comments, so the add has a list to go into.
                CommentList.Add(newComment);
                NewsCommentsCounter += 1;
                // Sent to the server before the local save; if that fails, the comment is taken
                // off the list again and the typed text is kept.
                try
                {
                    await _widgetRestful.SaveNewsComment(newComment);
                }
                catch (Exception e)
                {
                    _mitaroLogger.Error(e.Message, e);
                    CommentList.Remove(newComment);
                    NewsCommentsCounter -= 1;
                    return;
                }
                // Reached only after the server call returned without an exception. The comment is
                // then stored locally and announced to NewsPageViewModel, which adds 1 to its
                // comment count, and the input is cleared.
                await _dbHelper.SaveCommentDto(newComment);
                MessagingCenter.Send(this, "NewsCommented", newComment);
                CommentText = "";
            }
        }

        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        public void OnNavigatedTo(INavigationParameters parameters)
        {
        }

        /// <summary>
        /// Does nothing unless the parameters contain "NewsDto".
        /// </summary>
        public async void OnNavigatingTo(INavigationParameters parameters)
        {
            if (parameters != null)
            {
                if (parameters.ContainsKey("NewsDto"))
                {
                    News = parameters.GetValue<NewsDto>("NewsDto");
                    if (News.Category != null && !string.IsNullOrEmpty(News.Category.ProjectGroupId))
                    {
                        if (CommonUtils.isInternetAvailable())
                        {
                            // Project group users are loaded before CreateCommentList is called,
                            // because its author lookup for project group news searches
                            // usersInProjectGroup. Offline this step is skipped and the list keeps
                            // its earlier value.
                            var projectgroupusers = await _widgetRestful.GetProjectGroupUserDtos(News.Category.ProjectGroupId);
                            usersInProjectGroup = new List<UserDto>();
                            foreach (var user in projectgroupusers)
                            {
                                if (user.user != null)
                                    usersInProjectGroup.Add(user.user);
                            }
                        }
                    }

                    // CreateCommentList is async void and not awaited, so the counters and picture
                    // below are set while the comments are still loading.
                    CreateCommentList();
                    // The counters arrive as strings. A null value counts as 0; for example, Likes
                    // "12" gives 12.
                    NewsLikesCounter = News.Likes != null ? Int32.Parse(News.Likes) : 0;
                    NewsCommentsCounter = News.CommentCount != null ? Int32.Parse(News.CommentCount) : 0;
                    IsNewsLiked = News.IsLiked;
                    RaisePropertyChanged("LikeImage");
                    BenutzerBild = _currentUserManager.CurrentUser.image;
                }
            }
        }

        /// <summary>
        /// Loads the item's comments from the local database and sets UserForComment on each. A
        /// comment by the current user gets CurrentUser. For project group news the author is
        /// searched by userId in usersInProjectGroup. Otherwise the author's OpenId is taken from
        /// UserinfoManager and the user is read from the database by it. A comment whose author is
        /// not found keeps the UserForComment it was loaded with.
        /// </summary>
        async void CreateCommentList()
        {
            try
            {
                var commentlist = await _dbHelper.GetAllCommentsForNewsLocal(News.Id);
                if (commentlist?.Count > 0)
                {
                    CommentList = new ObservableCollection<NewsCommentDto>(commentlist);
                    foreach (var comment in CommentList)
                    {
                        if (comment.UserId.Equals(_currentUserManager.CurrentUser.userinfoDto.UserId))
                        {
                            comment.UserForComment = _currentUserManager.CurrentUser;
                        }
                        else
                        {
                            // Stays empty when no user info matches the comment's UserId, and then
                            // no database lookup is made.
                            string openId = string.Empty;
                            if (News.Category != null && !string.IsNullOrEmpty(News.Category.ProjectGroupId))
                            {
                                var showncommentuser = usersInProjectGroup.FirstOrDefault(u => u.userId == comment.UserId);
                                if (showncommentuser != null)
                                    comment.UserForComment = showncommentuser;
                            }
                            else
                            {
                                var showncommentuserinfo = _userinfoManager.UserinfoDtos.Find(u => u.UserId.Equals(comment.UserId));
                                if (showncommentuserinfo != null)
                                    openId = showncommentuserinfo.OpenId;
                                if (!string.IsNullOrEmpty(openId))
                                    comment.UserForComment = await _dbHelper.GetUserForComment(openId);
                            }
                        }
                    }
                }
                else
                {
                    // An empty collection rather than null, so SendComment can add to it.
                    CommentList = new ObservableCollection<NewsCommentDto>();
                }
            }
            catch (Exception e)
            {
                // A failure is only logged. CommentList keeps its previous value, or the new
                // collection if it had already been assigned before the failing step.
                _mitaroLogger.Error(e.Message, e);
            }
        }
    }
}
