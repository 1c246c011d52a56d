/*
 * Async REST contract for widgets, news, news likes and comments, image downloads and project
 * group users. Widget lists come back as ObservableCollection<WidgetDto>, the type
 * IWidgetListManager.WidgetList has, so a result can be assigned there directly. News and comment
 * results use the DTO types that ISqliteHelper's save methods take.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace One
{
    public interface IWidgetRestful
    {
        Task<ObservableCollection<WidgetDto>> GetAllWidgetsForDashboard();
        Task SetWidgetConfiguration(WidgetDto dto);
        Task SetWidgetsConfiguration(ObservableCollection<WidgetDto> widgetDtos);
        Task<ObservableCollection<WidgetDto>> GetAllWidgetsForUser();
        Task DeleteWidgetFromDashboard(string widgetId);
        Task<List<NewsDto>> GetAllNews();
        Task<AllCommentsForNewsDto> GetAllCommentsForNewsRemote(string newsId);
        Task<LikeDto> GetLikesForNews(string newsId);
        /// <summary>
        /// It takes the image path, a public-folder flag and a target width and height, and it
        /// returns no value.
        /// </summary>
        Task DownloadImage(string imagePath, bool inPublicFolder, int width, int height);
        /// <summary>
        /// Likes are saved and removed by news id alone, with no user argument.
        /// </summary>
        Task SaveNewsLike(string newsId);
        Task DeleteNewsLike(string newsId);
        Task SaveNewsComment(NewsCommentDto newsComment);
        Task<List<ProjectGroupUserDto>> GetProjectGroupUserDtos(string projectGroupId);
    }
}
