/*
 * Adds the dashboard page's web-cache helpers: a lazily created cache service, a lookup of the
 * dashboard's HappyEveryday cache item, a switch for the lunar-calendar module's visibility, and a
 * template for widget web views. Visibility is stored as a pair of date strings, PublishTime and
 * UpdateTime, that are written back through Upsert.
 */
using System;
using System.Threading.Tasks;
using CarouselView.FormsPlugin.Abstractions;
using Mitaro3Toolkit.Base;
using Mitaro3Toolkit.Core;
using Mitaro3Toolkit.Services;
using Newtonsoft.Json;
using One.Models;
using One.Services;
using Plugin.Connectivity;
using System.Collections.Generic;
using Xamarin.Essentials;
using Point = Mitaro3Toolkit.Core.Point;
using Xamarin.Forms;

namespace One.Views
{
    public partial class DashboardPage : BaseContentPage
    {
        // default categroy id list, for the dashboard page
        private string CategoryList = "";
		private List<Category> CategoryTypes;

		private WebCacheService _wcService;
		private WebCacheService GetWCService() => _wcService ?? (_wcService = new WebCacheService());

		private WebCachePackage _history;
        private WebCacheItem _historyItem;
        private WebCacheItem GetHistoryItem(bool reload=false)
        {
	        // Returns the cached item unless a reload is asked for.
	        if (!reload && _historyItem != null) return _historyItem;
	        var token = new TaskCompletionSource<WebCacheItem>();
	        _history = GetWCService().GetWebCachePackageModule(AppSettings.WidgetModule.Dashboard);
	        foreach (var cacheItem in _history.Items)
	        {
		        // TrySetResult only accepts the first call, so the first matching item wins and
		        // later matches are ignored.
		        if (cacheItem.Key == WebCacheKeys.HappyEveryday)
			        token.TrySetResult(cacheItem);
	        }

	        // Has an effect only when nothing matched, giving null.
	        token.TrySetResult(null);
	        // The task is already completed above, so Result does not block.
	        return _historyItem = token.Task.Result;
        }

        /// <summary>
        /// Clearing PublishTime and setting UpdateTime marks the module as shown; the reverse marks
        /// it as hidden. For example, hiding on the 10th stores the 9th, so a later show sees a
        /// past date and reopens it.
        /// </summary>
        private void SetLunarModuleShowHide(bool isShow)
        {
	        var item = GetWCService().GetWebCachePackage(AppSettings.WidgetModule.LunarCalendar);
	        if (isShow)
	        {
				// 如果是显示，检查是否设置此模块，设置则不管。
				if (!String.IsNullOrEmpty(item.UpdateTime)) return;
				// 没有设置则查看发布日期是否系统日期之前
				// 如果超过发布日期，则把发布日期设置为null，并且打开模块
				if (Convert.ToDateTime(item.PublishTime).Date <= DateTime.Now.Date)
				{
					item.PublishTime = null;
					item.UpdateTime = DateTime.Now.ToString("yyyy-MM-dd");
					GetWCService().Upsert(AppSettings.WidgetModule.LunarCalendar, item);
				} // else 不管
	        }
	        else
	        {
				// 如果关闭，检查发布日期是否空
				// 如果空，存储系统日期的前一天
				if (String.IsNullOrEmpty(item.PublishTime))
				{
					item.PublishTime = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
					item.UpdateTime = null;
					GetWCService().Upsert(AppSettings.WidgetModule.LunarCalendar, item);
				}
				// else 不管
	        }

        }

        // web view widget template, its height follows the page's view model
        private DataTemplate CreateWidgetWebViewTemplate()
        {
	        return new DataTemplate(() =>
	        {
		        var widgetPage = new WidgetWebViewPage();
		        widgetPage.SetBinding(VisualElement.HeightRequestProperty,
			        new Binding("BindingContext.WebViewHeight", source: this));
		        return widgetPage;
	        });
        }

    }
}
