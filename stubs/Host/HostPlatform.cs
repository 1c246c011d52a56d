// Stands in for the Android host's Xamarin.Forms platform: what Forms.Init, FormsAppCompatActivity.LoadApplication,
// the activity's lifecycle (start, pause, resume), its back button, the page renderers (a page appears when it is
// shown) and the platform's alert dialogs do on a phone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace One.Host
{
    /// <summary>
    /// The phone the app runs on: a main thread, Device.PlatformServices, the screen of 360 x 640, the app's
    /// lifecycle and its dialogs. Start it once per app; Dispose ends the main thread.
    /// </summary>
    public sealed partial class HostPlatform : IDisposable
    {
        public const int DefaultScreenWidth = 360;
        public const int DefaultScreenHeight = 640;

        /// <summary>How long a step may take before the screen is shown anyway.</summary>
        public static readonly TimeSpan DefaultWaitTimeout = TimeSpan.FromSeconds(15);

        readonly object _lock = new object();
        readonly List<Exception> _errors = new List<Exception>();
        readonly List<HostDialog> _dialogs = new List<HostDialog>();
        readonly List<string> _messages = new List<string>();
        readonly HostPlatformServices _platformServices;
        List<Page> _shownPages = new List<Page>();
        bool _disposed;

        HostPlatform()
        {
            AppDataFolder = GetAppDataFolder();
            Directory.CreateDirectory(AppDataFolder);
            MainThread = new MainThread();
            MainThread.Crashed = OnCrashed;
            MainThread.AfterItem = UpdateShownPages;
            MainThread.WaitingForUser = () => PendingDialog != null;
            _platformServices = new HostPlatformServices(MainThread, AppDataFolder, OnOpenUri, OnQuit);
            Screen = new Screen(this);
        }

        /// <summary>The platform started last.</summary>
        public static HostPlatform Current { get; private set; }

        public MainThread MainThread { get; }

        public Screen Screen { get; }

        /// <summary>The app's private folder: ONE_APPDATA if set, else LocalApplicationData/One.</summary>
        public string AppDataFolder { get; }

        public Application Application { get; private set; }

        public int ScreenWidth { get; } = DefaultScreenWidth;

        public int ScreenHeight { get; } = DefaultScreenHeight;

        /// <summary>True between Sleep and Resume (the app is in the background).</summary>
        public bool IsSleeping { get; private set; }

        /// <summary>Set when the app asked to quit (Device.PlatformServices.QuitApplication).</summary>
        public bool QuitRequested { get; private set; }

        /// <summary>
        /// Asked before the back button goes to the pages, as MainActivity.OnBackPressed asks App.CanGoBack:
        /// false sends the app to the background.
        /// </summary>
        public Func<bool> CanGoBack { get; set; }

        /// <summary>Exceptions that escaped the app's code on the main thread (each would crash the app on a phone).</summary>
        public IReadOnlyList<Exception> Errors
        {
            get { lock (_lock) { return _errors.ToList(); } }
        }

        /// <summary>The alert or action sheet on top, waiting for an answer; null if none.</summary>
        public HostDialog PendingDialog
        {
            get { lock (_lock) { return _dialogs.FirstOrDefault(); } }
        }

        /// <summary>What the platform showed besides the page since the last step (message bar, opened links).</summary>
        public IReadOnlyList<string> Messages
        {
            get { lock (_lock) { return _messages.ToList(); } }
        }

        public static string GetAppDataFolder()
        {
            string folder = Environment.GetEnvironmentVariable("ONE_APPDATA");
            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "One");
            }
            return folder;
        }

        /// <summary>
        /// Does Forms.Init, then creates the app on the main thread with createApp (as MainActivity.OnCreate does),
        /// loads it and starts it.
        /// </summary>
        public static HostPlatform Start(Func<Application> createApp)
        {
            Current?.Dispose();
            var host = new HostPlatform();
            Current = host;
            try
            {
                host.InitForms();
                host.MainThread.Invoke(() =>
                {
                    host.Application = createApp();
                    host.LoadApplication();
                });
                host.MainThread.Invoke(() => host.Application.SendStart());
            }
            catch
            {
                host.Dispose();
                throw;
            }
            return host;
        }

        /// <summary>What Forms.Init does on Android: the platform services, the screen, the idiom, the platform's services.</summary>
        void InitForms()
        {
            LoadReferencedAssemblies(Assembly.GetEntryAssembly());
            LoadReferencedAssemblies(typeof(HostPlatform).Assembly);
            Device.PlatformServices = _platformServices;
            // Forms keeps its animation clock once made; a clock of an earlier start would tick on its ended main
            // thread, and animations would never finish.
            Ticker.SetDefault(null);
            Device.Info = new HostDeviceInfo(new Size(ScreenWidth, ScreenHeight), 3);
            Device.SetIdiom(TargetIdiom.Phone);
            // MainActivity calls Forms.SetFlags twice; the second call replaces the first.
            Device.SetFlags(new[] { "CarouselView_Experimental" });
            HostDeserializer.AppDataFolder = AppDataFolder;
            DependencyService.Register<ISystemResourcesProvider, HostSystemResourcesProvider>();
            DependencyService.Register<IDeserializer, HostDeserializer>();
        }

        /// <summary>
        /// DependencyService looks for [assembly: Dependency] in the loaded assemblies once, at its first use; on
        /// a phone every assembly of the app is there from the start, so it is here too.
        /// </summary>
        static void LoadReferencedAssemblies(Assembly root)
        {
            if (root == null)
            {
                return;
            }
            var seen = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name));
            var pending = new Stack<Assembly>();
            pending.Push(root);
            while (pending.Count > 0)
            {
                foreach (AssemblyName reference in pending.Pop().GetReferencedAssemblies())
                {
                    if (seen.Contains(reference.Name) || reference.Name.StartsWith("System", StringComparison.Ordinal)
                        || reference.Name.StartsWith("Microsoft", StringComparison.Ordinal) || reference.Name == "netstandard" || reference.Name == "mscorlib")
                    {
                        continue;
                    }
                    seen.Add(reference.Name);
                    try
                    {
                        pending.Push(Assembly.Load(reference));
                    }
                    catch (Exception)
                    {
                        // An assembly that isn't shipped is not loaded on the phone either.
                    }
                }
            }
        }

        /// <summary>LoadApplication: the app becomes current, its pages are shown and its alerts are the platform's.</summary>
        void LoadApplication()
        {
            Application.SetCurrentApplication(Application);
            MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, OnAlertRequested);
            MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, OnActionSheetRequested);
        }

        #region Main thread

        /// <summary>Runs the action on the main thread and waits for it.</summary>
        public void Invoke(System.Action action)
        {
            MainThread.Invoke(action);
        }

        public T Invoke<T>(Func<T> func)
        {
            return MainThread.Invoke(func);
        }

        /// <summary>Runs the async function on the main thread; the task ends when it ends.</summary>
        public Task InvokeAsync(Func<Task> func)
        {
            return MainThread.InvokeAsync(func);
        }

        /// <summary>Waits until the app has nothing left to do, or waits for the user's answer to a dialog.</summary>
        public bool WaitIdle(TimeSpan? timeout = null)
        {
            return MainThread.WaitIdle(timeout ?? DefaultWaitTimeout);
        }

        void OnCrashed(Exception ex)
        {
            lock (_lock)
            {
                _errors.Add(ex);
            }
            Console.Error.WriteLine("Unhandled exception on the main thread: " + ex);
        }

        #endregion

        #region Lifecycle

        /// <summary>The app goes to the background (home button, another app): Application.OnSleep.</summary>
        public void Sleep()
        {
            Invoke(() =>
            {
                if (IsSleeping)
                {
                    return;
                }
                IsSleeping = true;
                Application.SendSleep();
            });
        }

        /// <summary>The app comes back to the foreground: Application.OnResume.</summary>
        public void Resume()
        {
            Invoke(() =>
            {
                if (!IsSleeping)
                {
                    return;
                }
                IsSleeping = false;
                Application.SendResume();
            });
        }

        /// <summary>
        /// Android's back button: a dialog is dismissed; else, as MainActivity.OnBackPressed, the app goes to the
        /// background when it can't go back, otherwise the page on top handles it (a NavigationPage pops), a
        /// modal page that doesn't is popped, and with nothing left the activity closes (the app sleeps).
        /// </summary>
        public void Back()
        {
            Invoke(() =>
            {
                HostDialog dialog = PendingDialog;
                if (dialog != null)
                {
                    dialog.Dismiss();
                    return;
                }
                if (CanGoBack != null && !CanGoBack())
                {
                    Sleep();
                    return;
                }
                Page root = Application.NavigationProxy.ModalStack.LastOrDefault() ?? Application.MainPage;
                if (root != null && root.SendBackButtonPressed())
                {
                    return;
                }
                if (Application.NavigationProxy.ModalStack.Count > 0)
                {
                    Application.MainPage.Navigation.PopModalAsync();
                    return;
                }
                Sleep();
            });
        }

        void OnQuit()
        {
            QuitRequested = true;
        }

        #endregion

        #region Pages shown

        /// <summary>The page on top and the pages it sits in: the top modal page (or MainPage), then the current page of each container.</summary>
        public IReadOnlyList<Page> ShownPages()
        {
            var pages = new List<Page>();
            if (Application == null)
            {
                return pages;
            }
            Page page = Application.NavigationProxy.ModalStack.LastOrDefault() ?? Application.MainPage;
            while (page != null && !pages.Contains(page))
            {
                pages.Add(page);
                page = ChildShown(page);
            }
            return pages;
        }

        static Page ChildShown(Page page)
        {
            switch (page)
            {
                case NavigationPage navigationPage:
                    return navigationPage.CurrentPage;
                case FlyoutPage flyoutPage:
                    return flyoutPage.Detail;
                case MultiPage<Page> multiPage:
                    return multiPage.CurrentPage;
                default:
                    return (page as IPageContainer<Page>)?.CurrentPage;
            }
        }

        /// <summary>
        /// As the renderers do: a page that is no longer shown disappears, a page that is now shown appears.
        /// Runs after each piece of work on the main thread.
        /// </summary>
        void UpdateShownPages()
        {
            if (Application == null || IsSleeping)
            {
                return;
            }
            // Appearing may navigate again; a few rounds settle it.
            for (int round = 0; round < 10; round++)
            {
                IReadOnlyList<Page> shown = ShownPages();
                if (shown.SequenceEqual(_shownPages))
                {
                    return;
                }
                List<Page> previous = _shownPages;
                _shownPages = shown.ToList();
                foreach (Page page in Enumerable.Reverse(previous))
                {
                    if (!shown.Contains(page))
                    {
                        page.SendDisappearing();
                    }
                }
                // The screen gives the page on top its size, which its container pages pass on.
                if (shown.Count > 0)
                {
                    shown[0].Layout(new Rectangle(0, 0, ScreenWidth, ScreenHeight));
                }
                foreach (Page page in shown)
                {
                    if (!previous.Contains(page))
                    {
                        // A page with a renderer is platform-enabled: the alerts it asked for before are shown now.
                        page.IsPlatformEnabled = true;
                        page.SendAppearing();
                    }
                }
            }
        }

        #endregion

        #region Dialogs and messages

        void OnAlertRequested(Page sender, AlertArguments arguments)
        {
            var buttons = new List<string>();
            if (arguments.Accept != null)
            {
                buttons.Add(arguments.Accept);
            }
            if (arguments.Cancel != null)
            {
                buttons.Add(arguments.Cancel);
            }
            AddDialog(new HostDialog(this, "alert", arguments.Title, arguments.Message, buttons, answer =>
            {
                if (answer == null)
                {
                    arguments.SetResult(false);
                }
                else
                {
                    arguments.SetResult(answer == arguments.Accept);
                }
            }));
        }

        void OnActionSheetRequested(Page sender, ActionSheetArguments arguments)
        {
            var buttons = new List<string>();
            if (arguments.Destruction != null)
            {
                buttons.Add(arguments.Destruction);
            }
            if (arguments.Buttons != null)
            {
                buttons.AddRange(arguments.Buttons.Where(b => b != null));
            }
            if (arguments.Cancel != null)
            {
                buttons.Add(arguments.Cancel);
            }
            // Dismissed with the back button, an action sheet answers null.
            AddDialog(new HostDialog(this, "actionsheet", arguments.Title, null, buttons, answer => arguments.SetResult(answer)));
        }

        void AddDialog(HostDialog dialog)
        {
            lock (_lock)
            {
                _dialogs.Add(dialog);
            }
        }

        internal void RemoveDialog(HostDialog dialog)
        {
            lock (_lock)
            {
                _dialogs.Remove(dialog);
            }
        }

        /// <summary>Presses the button of that text in the dialog on top. False if there is no dialog or no such button.</summary>
        public bool Answer(string button)
        {
            return Invoke(() =>
            {
                HostDialog dialog = PendingDialog;
                return dialog != null && dialog.Press(button);
            });
        }

        /// <summary>Shows a line beside the page, as the platform's message bar or a browser opening would.</summary>
        public void ShowMessage(string message)
        {
            lock (_lock)
            {
                _messages.Add(message);
            }
        }

        internal void ClearMessages()
        {
            lock (_lock)
            {
                _messages.Clear();
            }
        }

        void OnOpenUri(Uri uri)
        {
            ShowMessage("open " + uri);
        }

        #endregion

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            MessagingCenter.Unsubscribe<Page, AlertArguments>(this, Page.AlertSignalName);
            MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName);
            _platformServices.StopTimers();
            MainThread.Dispose();
            if (Current == this)
            {
                Current = null;
            }
        }
    }

    /// <summary>An alert or action sheet shown by the platform, waiting for one of its buttons.</summary>
    public sealed class HostDialog
    {
        readonly HostPlatform _host;
        readonly System.Action<string> _setResult;

        internal HostDialog(HostPlatform host, string kind, string title, string message, IReadOnlyList<string> buttons, System.Action<string> setResult)
        {
            _host = host;
            Kind = kind;
            Title = title;
            Message = message;
            Buttons = buttons;
            _setResult = setResult;
        }

        /// <summary>"alert" or "actionsheet".</summary>
        public string Kind { get; }

        public string Title { get; }

        public string Message { get; }

        public IReadOnlyList<string> Buttons { get; }

        internal bool Press(string button)
        {
            string pressed = Buttons.FirstOrDefault(b => b == button)
                ?? Buttons.FirstOrDefault(b => string.Equals(b, button, StringComparison.OrdinalIgnoreCase));
            if (pressed == null)
            {
                return false;
            }
            _host.RemoveDialog(this);
            _setResult(pressed);
            return true;
        }

        internal void Dismiss()
        {
            _host.RemoveDialog(this);
            _setResult(null);
        }
    }
}
