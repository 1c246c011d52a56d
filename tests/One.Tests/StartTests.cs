using Xunit;

namespace One.Tests
{
    /// <summary>The program's start on the host and the pages it can show.</summary>
    public class StartTests
    {
        [Fact]
        public void StartZeigtAnmeldungUndLeereAnmeldungDenFehler()
        {
            using (var test = AppTestHost.Start(withServer: false))
            {
                Assert.Contains("page MainPage", test.Screen);
                Assert.Contains("entry entryBenutzername", test.Screen);
                Assert.Contains("entry entryPasswort", test.Screen);

                test.Do("tap anmelden");
                Assert.Contains(AppTestHost.Text("error_benutzername"), test.Screen);
            }
        }

        [Fact]
        public void JedeRegistrierteSeiteEntstehtMitIhremViewModel()
        {
            string[] namen = { "MainPage", "RegisterPage", "OneNavigationPage", "AppTabbedPage", "DashboardPage", "NewsPage", "NewsDetailPage", "ChatsPhonePage", "OptionenPage", "MessagePhonePage", "ChatInformationPage", "UserInformationPage", "ImageVollbildPage", "ChatsCreatePage", "UpdateParticipantsPage", "InviteContactsPage", "AllgemeineKontaktePage", "GroupAllgemeinCarouselPage", "GroupUebergabebuchCarouselPage", "AddGroupPage", "BenutzerinformationenPage", "WebViewPage" };
            using (var test = AppTestHost.Start(withServer: false))
            {
                // The pages behind the login expect a signed-in user.
                test.Host.Invoke(() => CurrentUserManager.Instance.CurrentUser = new UserDto());
                foreach (string name in namen)
                {
                    var page = test.Host.Invoke(() => (Xamarin.Forms.Page)test.Host.App.Container.Resolve(typeof(object), name));
                    string erwartet = (name == "AddGroupPage" ? "GroupUebergabebuchCarouselPage" : name) + "ViewModel";
                    Assert.Equal(erwartet, page.BindingContext?.GetType().Name);
                }
            }
        }
    }
}
