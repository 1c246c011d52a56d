/*
 * Backs the news list page. On the first navigation, and again on RefreshCommand, InitNews loads
 * every news item from the server and sorts them newest first. For each item it downloads a
 * missing image, adds like and comment data, and caches the comments locally; all items are then
 * saved to the local database. The newest item becomes TitleNews and the rest go into NewsList.
 * Tapping an item opens NewsDetailPage with the item under "NewsDto", and two MessagingCenter
 * subscriptions copy likes and comment counts from that page back onto the matching item here.
 */
using System;
using System.IO;
using System.Collections.ObjectModel;
using System.Linq;
using Mitaro3Toolkit;
using Prism.Logging;
using Prism.Mvvm;
using Prism.Navigation;
using Prism.Services;
using Prism.Commands;
using Xamarin.Forms;

namespace One
{
    public class NewsPageViewModel : BindableBase, INavigationAware
    {
        INavigationService _navigationService;
        ISqliteHelper _sqliteHelper;
        IWidgetRestful _widgetRestful;
        IPageDialogService _dialogService;
        IMitaroLogger _mitaroLogger;
        /// <summary>
        /// initLoad limits the automatic load to the first navigation. canRefresh is false while
        /// InitNews runs, so a refresh started meanwhile returns without doing anything.
        /// </summary>
        bool initLoad = true;
        bool canRefresh = true;
        NewsDto _titleNews;
        string _newsCategory;
        bool _isLoadingNewsImages;
        bool _isTitleNewsVisible;
        ObservableCollection<NewsDto> _newsList;
        string _title;
        public string Title { get => _title; set { if (string.Equals(_title, value, StringComparison.Ordinal)) return; SetProperty(ref _title, value); } }

        DelegateCommand<NewsDto> _newsTappedCommand;
        public DelegateCommand<NewsDto> NewsTappedCommand
        {
            get => _newsTappedCommand;
            set
            {
                if (Equals(_newsTappedCommand, value))
                {
                    return;
                }
                _newsTappedCommand = value;
                OnPropertyChanged(nameof(NewsTappedCommand));
            }
        }
        DelegateCommand _refreshCommand;
        public DelegateCommand RefreshCommand
        {
            get => _refreshCommand;
            set
            {
                if (Equals(_refreshCommand, value))
                {
                    return;
                }
                _refreshCommand = value;
                OnPropertyChanged(nameof(RefreshCommand));
            }
        }
        bool _isNewsListEmpty;
        public bool IsNewsListEmpty
        {
            get => _isNewsListEmpty;
            set
            {
                if (_isNewsListEmpty == value)
                {
                    return;
                }
                SetProperty(ref _isNewsListEmpty, value);
            }
        }
        bool _isNewsListEmptyNoInternet;
        public bool IsNewsListEmptyNoInternet
        {
            get => _isNewsListEmptyNoInternet;
            set
            {
                if (_isNewsListEmptyNoInternet == value)
                {
                    return;
                }
                SetProperty(ref _isNewsListEmptyNoInternet, value);
            }
        }

        public NewsDto TitleNews
        {
            get => _titleNews;
            set
            {
                if (Equals(_titleNews, value))
                {
                    return;
                }
                SetProperty(ref _titleNews, value);
            }
        }

        public bool IsTitleNewsVisible
        {
            get => _isTitleNewsVisible;
            set
            {
                if (_isTitleNewsVisible == value)
                {

                    return;
                }
                SetProperty(ref _isTitleNewsVisible, value);
            }
        }
        public bool IsLoadingNewsImages
        {
            get => _isLoadingNewsImages;
            set
            {
                if (_isLoadingNewsImages == value)
                {
                    return;
                }
                SetProperty(ref _isLoadingNewsImages, value);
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
        /// Derived in the same way as on the detail page. Here IsNewsLiked tracks only TitleNews.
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
        public ObservableCollection<NewsDto> NewsList
        {
            get => _newsList;
            set
            {
                if (Equals(NewsList, value))
                {
                    return;
                }
                SetProperty(ref _newsList, value);
            }
        }

        public NewsPageViewModel(INavigationService navigationService, ISqliteHelper sqliteHelper, IWidgetRestful widgetRestful, IPageDialogService dialogService, ILoggerFacade mitaroLogger)
        {
            Title = "Intranet News";
            _widgetRestful = widgetRestful;
            _sqliteHelper = sqliteHelper;
            _navigationService = navigationService;
            _dialogService = dialogService;
            _mitaroLogger = ((MitaroLogger)mitaroLogger).getLogger();
            NewsTappedCommand = new DelegateCommand<NewsDto>(NewsTapped);
            RefreshCommand = new DelegateCommand(InitNews);
            // Runs when the detail page toggles a like. The matching item is looked up by Id,
            // first in TitleNews and then in NewsList; if neither holds it, nothing happens.
            MessagingCenter.Subscribe<NewsDetailPageViewModel, NewsDto>(this, "NewsLiked", (NewsDetailPageViewModel sender, NewsDto news) =>
            {
                bool titleNewsLiked = false;
                NewsDto newsToEdit = null;
                // TitleNews can be null, for example while InitNews is running or when there
                // is no news.
                if (TitleNews != null && TitleNews.Id == news.Id)
                {
                    newsToEdit = TitleNews;
                    titleNewsLiked = true;
                }
                else if (NewsList.FirstOrDefault(n => n.Id == news.Id) != null)
                {
                    newsToEdit = NewsList.FirstOrDefault(n => n.Id == news.Id);
                    titleNewsLiked = false;
                }
                if (newsToEdit != null)
                {
                    newsToEdit.Likes = news.Likes;
                    newsToEdit.IsLiked = news.IsLiked;
                    if (titleNewsLiked)
                    {
                        IsNewsLiked = news.IsLiked;
                        // The TitleNews object itself is unchanged, so its setter would not
                        // notify; raising the change directly refreshes bindings on its fields.
                        RaisePropertyChanged("TitleNews");
                    }
                    else
                    {
                        // Replacing the collection with a new one that holds the same items raises
                        // a NewsList change, so the bound list is redrawn with the new counts.
                        NewsList = new ObservableCollection<NewsDto>(NewsList);
                    }
                }
            });
            // Runs when a comment has been sent from the detail page, and adds 1 to the matching
            // item's comment count. Here titleNewsLiked only marks whether the match was
            // TitleNews.
            MessagingCenter.Subscribe<NewsDetailPageViewModel, NewsCommentDto>(this, "NewsCommented", (NewsDetailPageViewModel sender, NewsCommentDto comment) =>
            {
                bool titleNewsLiked = false;
                NewsDto newsToEdit = null;
                if (TitleNews != null && TitleNews.Id == comment.NewsId)
                {
                    newsToEdit = TitleNews;
                    titleNewsLiked = true;
                }
                else if (NewsList.FirstOrDefault(n => n.Id == comment.NewsId) != null)
                {
                    newsToEdit = NewsList.FirstOrDefault(n => n.Id == comment.NewsId);
                    titleNewsLiked = false;
                }
                if (newsToEdit != null)
                {
                    // Convert.ToInt32 turns a null count into 0, so "4" becomes "5" and null
                    // becomes "1".
                    newsToEdit.CommentCount = (Convert.ToInt32(newsToEdit.CommentCount) + 1).ToString();
                    if (titleNewsLiked)
                    {
                        RaisePropertyChanged("TitleNews");
                    }
                    else
                    {
                        NewsList = new ObservableCollection<NewsDto>(NewsList);
                    }
                }
            });
        }

        /// <summary>
        /// Passes the tapped item under the "NewsDto" key that
        /// NewsDetailPageViewModel.OnNavigatingTo reads.
        /// </summary>
        async void NewsTapped(NewsDto newsDto)
        {
            NavigationParameters navParams = new NavigationParameters
            {
                { "NewsDto", newsDto }
            };
            await _navigationService.NavigateAsync("NewsDetailPage", navParams);

        }
        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        public void OnNavigatedTo(INavigationParameters parameters)
        {
        }

        /// <summary>
        /// Later navigations to the page, such as coming back from the detail page, keep the loaded
        /// list; only RefreshCommand reloads it.
        /// </summary>
        public void OnNavigatingTo(INavigationParameters parameters)
        {
            if (initLoad)
            {
                InitNews();
                initLoad = false;
            }
        }

        async void InitNews()
        {
            if (canRefresh)
            {
                canRefresh = false;
                // TitleNews is cleared first, so it stays null if the load finds no news or fails
                // before the first item.
                TitleNews = null;
                // Offline, the alert is shown and only the no-internet flag is set; NewsList keeps
                // what it held.
                if (!CommonUtils.isInternetAvailable())
                {
                    await _dialogService.DisplayAlertAsync(AppResources.achtung, AppResources.keine_internetverbindung, "OK");
                    IsNewsListEmptyNoInternet = true;
                    canRefresh = true;
                }
                else
                {
                    try
                    {
                        IsLoadingNewsImages = true;
                        IsNewsListEmptyNoInternet = false;
                        bool isFirstNews = true;
                        // The list is replaced before the server call, so earlier items disappear
                        // from the view while loading.
                        NewsList = new ObservableCollection<NewsDto>();
                        var allnews = await _widgetRestful.GetAllNews();
                        if (allnews?.Count > 0)
                        {
                            if (allnews.Count > 1)
                            {
                                // Sorts descending by CreatedAt: comparing y to x puts the newest
                                // item at index 0, and that item becomes TitleNews.
                                allnews.Sort((x, y) => y.CreatedAt.CompareTo(x.CreatedAt));
                            }
                            foreach (var newsDto in allnews)
                            {
                                // An image is downloaded only when the item names one and no file
                                // with that file name exists in the documents folder yet.
                                if (!string.IsNullOrEmpty(newsDto.Image) && !CommonUtils.FileExists(Path.Combine(CommonUtils.getDocumentsPath(), Path.GetFileName(newsDto.Image))))
                                {
                                    await _widgetRestful.DownloadImage(newsDto.Image, false, 334, 198);
                                }
                                var likes = await _widgetRestful.GetLikesForNews(newsDto.Id);
                                // A missing or failed like response counts as "0" likes and not
                                // liked.
                                if (likes != null && !likes.Error)
                                {
                                    newsDto.Likes = likes.Likes;
                                    newsDto.IsLiked = likes.IsLiked;
                                }
                                else
                                {
                                    newsDto.Likes = "0";
                                    newsDto.IsLiked = false;
                                }
                                // If this response is null, CommentCount stays as it came from
                                // GetAllNews. A null Comments value becomes "0", and comments are
                                // written to the local database only when there is at least one.
                                var comments = await _widgetRestful.GetAllCommentsForNewsRemote(newsDto.Id);
                                if (comments != null)
                                {
                                    newsDto.CommentCount = comments.Comments != null ? comments.Comments : "0";
                                    if (comments.AllCommentsOfNews?.Count > 0)
                                    {
                                        await _sqliteHelper.SaveAllCommentsForNews(comments);
                                    }
                                }
                                //management of first news
                                if (isFirstNews)
                                {
                                    // The first item after sorting, which is the newest, becomes
                                    // TitleNews and is not added to NewsList.
                                    isFirstNews = false;
                                    //save newsDtos to database
                                    TitleNews = newsDto;
                                    // IsNewsLiked is set from TitleNews, so LikeImage shows the
                                    // title item's like state.
                                    IsNewsLiked = TitleNews.IsLiked;
                                    IsTitleNewsVisible = TitleNews != null ? true : false;
                                    // At this point only the first item has its likes and comment
                                    // count filled in; the save after the loop stores all items
                                    // again with their values.
                                    await _sqliteHelper.SaveNewsDtos(allnews);
                                }
                                else
                                {
                                    //list all news
                                    NewsList.Add(newsDto);
                                }
                            }
                            //save allNewsDtos to database
                            await _sqliteHelper.SaveNewsDtos(allnews);
                            if (NewsList.Count > 0)
                            {
                                IsNewsListEmpty = false;
                                RaisePropertyChanged("IsEmptyNewsLabelVisible");
                                IsLoadingNewsImages = false;
                            }
                        }

                        // Also reached when the server returned no news or null. That leaves
                        // TitleNews null, so IsNewsListEmpty is set to true below.
                        IsLoadingNewsImages = false;
                        // If an exception is thrown above, this is skipped and the catch block
                        // resets canRefresh instead.
                        canRefresh = true;
                        // Emptiness is judged by TitleNews, not by NewsList. With exactly one
                        // item, NewsList is empty but TitleNews is set, so IsNewsListEmpty is
                        // false.
                        if (TitleNews == null)
                        {
                            IsNewsListEmpty = true;
                        }
                        else
                        {
                            IsNewsListEmpty = false;
                        }
                    }
                    catch (Exception e)
                    {
                        // A failure leaves TitleNews and NewsList holding the items set before it,
                        // and leaves the empty flags unchanged.
                        _mitaroLogger.Error(e.Message, e);
                        IsLoadingNewsImages = false;
                        canRefresh = true;
                    }
                }
            }
        }
    }
}
