/*
 * End-to-end tests of the dashboard tab drive a started app host with text commands (tap, swipe,
 * answer, set) and read its screen dump. They check the server side by reading its shared state
 * object under that object's lock. Each test starts its own host and logs in. It then mixes UI
 * steps with server-side actions: other users post chat messages over their own websocket or news
 * comments over REST, and widgets are switched on or off directly in server state. Helpers that
 * touch the view model go through the host's Invoke so they run on the UI thread, while WaitUntil
 * polls server conditions that change only after a UI action has been processed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using One.Server;
using One.ViewModels;
using One.Views;
using Xunit;

namespace One.Tests
{
    /// <summary>The dashboard: widgets, notifications and the header (jobs 3, 4, 5).</summary>
    public class DashboardTests
    {
        #region Jobs

        /// <summary>
        /// Checks that only widgets marked as added reach the screen and that tapping a widget icon
        /// opens its web view at /widget-app/&lt;id&gt;. It also checks that the toggle switches
        /// between web view and icons, that the news widget leads to the News tab, and that a chat
        /// route loaded in a widget page lands on the chat list.
        /// </summary>
        [Fact]
        public void WidgetsKommenVomServerUndOeffnenIhreSeite()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");

                // The added widgets, their icons downloaded and cached as <id>.png.
                string tasksIcon = Path.Combine(test.AppData, "documents", "cydelix.widget.tasks.png");
                // Icons are downloaded after login, so the test waits for the cached file before
                // asserting that it exists and is shown.
                test.WaitFor(tasksIcon);
                Assert.True(File.Exists(tasksIcon));
                Assert.Contains("sonnenschein.dienstplan.png", test.Screen);
                // A widget kept on the server as not added must not appear at all, not even its
                // icon name.
                Assert.DoesNotContain("sonnenschein.telefonliste", test.Screen);

                test.Do("tap \"" + tasksIcon + "\"");
                test.WaitFor("web widgetWebView \"" + test.Server.Urls.First() + "/widget-app/cydelix.widget.tasks\"");
                // While a widget page is open the toggle shows the dashboard-toggle icon; tapping
                // it brings back the carousel icon and removes the web view.
                Assert.Contains("icon toggleIconView \"ic_dashboardtoggle.png\"", test.Screen);

                test.Do("tap toggleIconView");
                test.WaitFor("icon toggleIconView \"ic_carouselview.png\"");
                Assert.DoesNotContain("web widgetWebView", test.Screen);

                // The news widget shows the newest news title once the news are stored, else its
                // icon; it switches to the News tab instead of its web view.
                string newsIcon = Path.Combine(test.AppData, "documents", "cydelix.intranetnews.png");
                // The news widget shows either its cached icon or the newest news title, depending
                // on whether the news were stored yet, so whichever is on screen is tapped; both
                // must select the News tab.
                test.Do("tap \"" + (test.Screen.Contains(newsIcon) ? newsIcon : "Qualitätszirkel: Sturzprophylaxe") + "\"");
                test.WaitFor("tab \"News\" selected");

                // A link to the chats in a widget's page opens the chat list.
                test.Do("tap Dashboard");
                test.Do("tap \"" + tasksIcon + "\"");
                test.WaitFor("web widgetWebView");
                // Setting the web view's address to the widget's app/chat route stands for a link
                // inside the widget page; the app must turn it into the chat list page.
                test.Do("set widgetWebView " + test.Server.Urls.First() + "/widget-app/cydelix.widget.tasks/app/chat");
                test.WaitFor("label \"Team Frühdienst\"");
                Assert.Contains("> ChatsPhonePage", test.Screen);
                // The empty-list text would mean the chat list opened without the user's chats
                // loaded.
                Assert.DoesNotContain("Keine Chats", test.Screen);
            }
        }

        /// <summary>
        /// After login one task notification waits and the badge reads 1. A chat message then comes
        /// in as a chat notification above it, and opening each notification takes the user to its
        /// target and deletes it on the server.
        /// </summary>
        [Fact]
        public void BenachrichtigungenKommenUndFuehrenZuIhremZiel()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                test.WaitFor("Neue Aufgabe");
                test.WaitFor("tab \"Dashboard\" selected badge \"1\"");

                // A message of anna in a chat ben has not open comes as a chat notification, on top.
                ChatNachricht(test, "anna.admin", "anna123", 1, "Übergabe um 14 Uhr");
                test.WaitFor("Anna Admin: Übergabe um 14 Uhr");
                string screen = test.Screen;
                // Order is checked by position in the screen dump: the chat name must come before
                // the older task title. The whole screen is the failure message.
                Assert.True(screen.IndexOf("Team Frühdienst") < screen.IndexOf("Neue Aufgabe"), screen);
                Assert.Contains("ic_notification_chat.png", screen);
                // Chat notifications are not counted in the dashboard badge.
                Assert.Contains("tab \"Dashboard\" selected badge \"1\"", screen);

                test.Do("tap \"Anna Admin: Übergabe um 14 Uhr\"");
                test.WaitFor("MessagePhonePage");
                Assert.Contains("tab \"Chats\" selected", test.Screen);
                // Opening the chat from its notification must also delete the chat notification on
                // the server; this happens after navigation, so it is polled.
                WaitUntil(() => ServerBenachrichtigungen(test, "ben.pfleger").All(k => k != "chat"));

                test.Do("tap Dashboard");
                test.WaitFor("Neue Aufgabe");
                test.Do("tap \"Neue Aufgabe\"");
                // A task notification opens the tasks widget's web view at the hash route of that
                // task's view, not the widget's start page.
                test.WaitFor("web webView \"" + test.Server.Urls.First() + "/widget-app/cydelix.widget.tasks#!/task/4711/view\"");
                // Once both notifications have been acted on, the server keeps none for the user,
                // and back on the dashboard the empty text and badge 0 show.
                WaitUntil(() => ServerBenachrichtigungen(test, "ben.pfleger").Length == 0);
                test.Do("back");
                test.WaitFor(AppTestHost.Text("keine_notifications"));
                Assert.Contains("tab \"Dashboard\" selected badge \"0\"", test.Screen);
            }
        }

        /// <summary>
        /// The left header button opens an action sheet with exactly show-profile, log-out and
        /// cancel, in that order. Choosing the profile opens the user's information page, back
        /// returns to the dashboard inside the tabbed page's navigation page, and the search icon
        /// opens the contacts page.
        /// </summary>
        [Fact]
        public void KopfmenueUndSucheOeffnenIhreSeiten()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                test.Do("tap leftButton");
                // The action sheet is raised asynchronously, so the test polls for it before
                // reading its buttons.
                WaitUntil(() => test.Host.PendingDialog != null);
                Assert.Equal(new[] { AppTestHost.Text("mein_profil_anzeigen"), AppTestHost.Text("ausloggen"), AppTestHost.Text("abbrechen") }, test.Host.PendingDialog.Buttons);
                test.Do("answer \"" + AppTestHost.Text("mein_profil_anzeigen") + "\"");
                test.WaitFor("UserInformationPage \"Ben Pfleger\"");
                test.Do("back");
                test.WaitFor("page AppTabbedPage > OneNavigationPage > DashboardPage");

                test.Do("tap ic_search.png");
                test.WaitFor("AllgemeineKontaktePage");
            }
        }

        #endregion

        #region Rules

        /// <summary>
        /// With all three widgets removed on the server before login, the dashboard shows the
        /// no-widgets text and no toggle. Notifications whose widget is missing raise a dialog
        /// naming that widget instead of navigating.
        /// </summary>
        [Fact]
        public void OhneWidgetsMeldetDieBenachrichtigungDasFehlendeUndNewsOeffnetDenArtikel()
        {
            using (var test = AppTestHost.Start())
            {
                // Widgets are switched off before Login so that the first widget load already
                // finds them missing.
                Widget(test, "cydelix.widget.tasks", false);
                Widget(test, "cydelix.intranetnews", false);
                Widget(test, "sonnenschein.dienstplan", false);
                test.Login("ben.pfleger", "ben123");
                test.WaitFor(AppTestHost.Text("keine_widgets"));
                Assert.DoesNotContain("toggleIconView", test.Screen);
                test.WaitFor("Neue Aufgabe");
                Kommentar(test, "anna.admin", "anna123", "n-1", "Ja, ab April.");
                test.WaitFor("Neuer Kommentar");

                test.Do("tap \"Neue Aufgabe\"");
                WaitUntil(() => test.Host.PendingDialog != null);
                Assert.Equal(AppTestHost.Text("widget_aufgaben_benoetigt_title"), test.Host.PendingDialog.Title);
                Assert.Equal(AppTestHost.Text("widget_aufgaben_benoetigt_message"), test.Host.PendingDialog.Message);
                test.Do("answer \"" + AppTestHost.Text("abbrechen") + "\"");
                test.Do("tap \"Neuer Kommentar\"");
                WaitUntil(() => test.Host.PendingDialog != null);
                Assert.Equal(AppTestHost.Text("widget_internenews_benoetigt_title"), test.Host.PendingDialog.Title);
                test.Do("answer \"" + AppTestHost.Text("abbrechen") + "\"");
                // Cancel must leave the user on the dashboard: the first line of the screen dump
                // is the page path, which must end with the dashboard page.
                Assert.EndsWith("DashboardPage", test.Screen.Split('\n')[0].Trim());

                // With the news widget back, a news notification opens its article under the widget's name.
                Widget(test, "cydelix.intranetnews", true);
                // The app reads the widget list only when it loads widgets, so a reload is forced
                // after the news widget is added back on the server.
                WidgetsNeuLaden(test);
                Assert.Contains(Dashboard(test).WidgetList, w => w.id == "cydelix.intranetnews");
                // A second comment gives a fresh news notification; waiting for its text proves it
                // reached the list before it is tapped.
                Kommentar(test, "anna.admin", "anna123", "n-1", "Größen bitte bis Freitag.");
                test.WaitFor("Größen bitte bis Freitag");
                test.Do("tap \"Neuer Kommentar\"");
                test.WaitFor("WebViewPage \"News\"");
                // The article opens in a web view page titled with the widget's name, at the
                // portal's news route for item n-1.
                Assert.Contains("web webView \"https://portal.example/#/app/intranet-news//n-1\"", test.Screen);
                WaitUntil(() => ServerBenachrichtigungen(test, "ben.pfleger").Length == 0);
            }
        }

        /// <summary>
        /// Delete-all asks only when a chat notification is present. Cancel keeps everything, "yes,
        /// unread" deletes all notifications but leaves the chat's unread count at 1, "yes, read"
        /// also sets it to 0, and with no chat notification nothing is asked.
        /// </summary>
        [Fact]
        public void AlleLoeschenFragtNurBeiChatsUndLoeschtJeNachAntwort()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                test.WaitFor("Neue Aufgabe");

                ChatNachricht(test, "anna.admin", "anna123", 1, "Bitte zurückrufen");
                test.WaitFor("Anna Admin: Bitte zurückrufen");
                test.Do("tap buttonBenachrichtigungen");
                WaitUntil(() => test.Host.PendingDialog != null);
                Assert.Equal(AppTestHost.Text("all_chats_messages_read"), test.Host.PendingDialog.Title);
                test.Do("answer \"" + AppTestHost.Text("abbrechen") + "\"");
                Assert.Contains("Neue Aufgabe", test.Screen);
                // Two notifications stay on the server after cancel: the task one from login and
                // the new chat one.
                Assert.Equal(2, ServerBenachrichtigungen(test, "ben.pfleger").Length);

                // Unread: one delete of all, the chat stays unread.
                test.Do("tap buttonBenachrichtigungen");
                WaitUntil(() => test.Host.PendingDialog != null);
                test.Do("answer \"" + AppTestHost.Text("ja_chatnachrichten_ungelesen") + "\"");
                test.WaitFor(AppTestHost.Text("keine_notifications"));
                Assert.Contains("tab \"Dashboard\" selected badge \"0\"", test.Screen);
                WaitUntil(() => ServerBenachrichtigungen(test, "ben.pfleger").Length == 0);
                // The unread counter is read from the chat 1 participant in server state, not from
                // the app.
                Assert.Equal(1, Ungelesen(test, 1, "ben.pfleger"));

                // Read: each one deleted, and every chat marked read.
                ChatNachricht(test, "anna.admin", "anna123", 1, "Danke!");
                test.WaitFor("Anna Admin: Danke!");
                test.Do("tap buttonBenachrichtigungen");
                WaitUntil(() => test.Host.PendingDialog != null);
                test.Do("answer \"" + AppTestHost.Text("ja_chatnachrichten_gelesen") + "\"");
                test.WaitFor(AppTestHost.Text("keine_notifications"));
                // Both conditions are polled together since the server may delete the
                // notifications and mark the chat read in either order.
                WaitUntil(() => ServerBenachrichtigungen(test, "ben.pfleger").Length == 0 && Ungelesen(test, 1, "ben.pfleger") == 0);

                // Without a chat notification nothing is asked, and all are deleted.
                Kommentar(test, "anna.admin", "anna123", "n-1", "Ja, ab April.");
                test.WaitFor("Neuer Kommentar");
                test.Do("tap buttonBenachrichtigungen");
                test.WaitFor(AppTestHost.Text("keine_notifications"));
                // No dialog at all when only non-chat notifications are present.
                Assert.Null(test.Host.PendingDialog);
                WaitUntil(() => ServerBenachrichtigungen(test, "ben.pfleger").Length == 0);
            }
        }

        /// <summary>
        /// The tab badge counts task and news notifications but not chat ones, and each widget's
        /// badge counts its own category after a reload. Swiping a news notification deletes it
        /// without asking; swiping a chat one asks whether its messages are read, and "yes" clears
        /// the unread count.
        /// </summary>
        [Fact]
        public void AbzeichenZaehlenNachKategorieUndWischenLoescht()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                test.WaitFor("Neue Aufgabe");
                Kommentar(test, "anna.admin", "anna123", "n-1", "Ja, ab April.");
                ChatNachricht(test, "anna.admin", "anna123", 1, "Bitte zurückrufen");
                test.WaitFor("Neuer Kommentar");
                test.WaitFor("Anna Admin: Bitte zurückrufen");

                // The tab badge counts task and news, not chat; the widgets count their category
                // when they load.
                test.WaitFor("tab \"Dashboard\" selected badge \"2\"");
                WidgetsNeuLaden(test);
                // Widget badges are strings on the widget items and are read from the view model
                // on the UI thread.
                Assert.Equal("1", Badge(test, "cydelix.widget.tasks"));
                Assert.Equal("1", Badge(test, "cydelix.intranetnews"));

                test.Do("swipe \"Neuer Kommentar\" " + AppTestHost.Text("loeschen"));
                Assert.Null(test.Host.PendingDialog);
                test.WaitFor("tab \"Dashboard\" selected badge \"1\"");
                Assert.Equal("0", Badge(test, "cydelix.intranetnews"));
                Assert.Equal("1", Badge(test, "cydelix.widget.tasks"));
                // The local badge drops at once; the server delete is polled.
                WaitUntil(() => !ServerBenachrichtigungen(test, "ben.pfleger").Contains("news"));

                // Swiping a chat notification away asks whether its messages are read.
                test.Do("swipe \"Anna Admin: Bitte zurückrufen\" " + AppTestHost.Text("loeschen"));
                WaitUntil(() => test.Host.PendingDialog != null);
                Assert.Equal(AppTestHost.Text("chat_messages_read"), test.Host.PendingDialog.Title);
                test.Do("answer \"" + AppTestHost.Text("ja") + "\"");
                // After "yes" only the task notification is left on the server and the chat's
                // unread count is zero.
                WaitUntil(() => Ungelesen(test, 1, "ben.pfleger") == 0 && ServerBenachrichtigungen(test, "ben.pfleger").SequenceEqual(new[] { "task" }));
                Assert.DoesNotContain("Bitte zurückrufen", test.Screen);
                Assert.Contains("tab \"Dashboard\" selected badge \"1\"", test.Screen);
            }
        }

        /// <summary>
        /// 21 chat messages plus the login task notification make 22. The dashboard shows the first
        /// 20, so the oldest, the task, drops off and a load-more entry appears; tapping it shows
        /// all 22 and removes the entry.
        /// </summary>
        [Fact]
        public void ZwanzigBenachrichtigungenUndMehrLaden()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                test.WaitFor("Neue Aufgabe");
                // All 21 texts go over one socket, each sent only after the previous one is
                // confirmed, so they arrive in order.
                ChatNachricht(test, "anna.admin", "anna123", 1, Enumerable.Range(1, 21).Select(i => "Nachricht " + i).ToArray());
                test.WaitFor("Anna Admin: Nachricht 21");
                // The displayed list fills asynchronously, so its count is read on the UI thread
                // in a poll.
                WaitUntil(() => test.Host.Invoke(() => Dashboard(test).DisplayedNotificationList.Count) == 20);
                Assert.DoesNotContain("Neue Aufgabe", test.Screen);
                Assert.Contains(AppTestHost.Text("mehr_laden"), test.Screen);

                test.Do("tap \"" + AppTestHost.Text("mehr_laden") + "\"");
                test.WaitFor("Neue Aufgabe");
                Assert.Equal(22, test.Host.Invoke(() => Dashboard(test).DisplayedNotificationList.Count));
                Assert.DoesNotContain(AppTestHost.Text("mehr_laden"), test.Screen);
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Finds the dashboard view model by taking the first shown tabbed page, its first tab's
        /// navigation root and that page's binding context; each cast throws if the page layout
        /// differs. Runs on the UI thread.
        /// </summary>
        private static DashboardPageViewModel Dashboard(AppTestHost test)
        {
            return test.Host.Invoke(() =>
            {
                var tabs = (AppTabbedPage)test.Host.ShownPages().First(p => p is AppTabbedPage);
                var dashboard = (DashboardPage)((OneNavigationPage)tabs.Children[0]).RootPage;
                return (DashboardPageViewModel)dashboard.BindingContext;
            });
        }

        /// <summary>
        /// The dashboard loads its widgets again, as it does on each new size (a turn of the
        /// phone); the host's screen does not turn.
        /// </summary>
        private static void WidgetsNeuLaden(AppTestHost test)
        {
            // The load is started on the UI thread and its task waited for here; WaitIdle then
            // lets the resulting UI work finish before the caller asserts.
            test.Host.InvokeAsync(() => Dashboard(test).LoadWidgetsAsync()).Wait();
            test.Host.WaitIdle();
        }

        private static string Badge(AppTestHost test, string widgetId)
        {
            // First throws when the widget id is not in the loaded list, for example after the
            // widget was removed.
            return test.Host.Invoke(() => Dashboard(test).WidgetList.First(w => w.id == widgetId).WidgetBadgeCount);
        }

        /// <summary>Adds or removes a widget on the user's dashboard on the server.</summary>
        private static void Widget(AppTestHost test, string id, bool hinzugefuegt)
        {
            // The server state is a service of the test server; every helper takes its lock object
            // so reads and writes do not interleave with other users of that lock.
            Zustand zustand = test.Server.Services.GetRequiredService<Zustand>();
            lock (zustand.Sperre)
            {
                // First throws for an unknown id; the flag decides whether the widget is added for
                // the user.
                zustand.Widgets.First(w => w.Id == id).Hinzugefuegt = hinzugefuegt;
            }
        }

        private static long Ungelesen(AppTestHost test, long chatId, string openId)
        {
            Zustand zustand = test.Server.Services.GetRequiredService<Zustand>();
            lock (zustand.Sperre)
            {
                // Looks up the chat by id, then the participant by open id, and returns that
                // participant's unread counter.
                return Zustand.TeilnehmerVon(zustand.ChatZuId(chatId), openId).Ungelesen;
            }
        }

        /// <summary>Another user comments a news item (REST), which notifies its earlier commenters.</summary>
        private static void Kommentar(AppTestHost test, string user, string password, string newsId, string text)
        {
            using (var http = new HttpClient())
            {
                // The user's session token is sent in the iPlanetDirectoryPro header of every
                // request from this client.
                http.DefaultRequestHeaders.Add("iPlanetDirectoryPro", test.Token(user, password));
                var inhalt = new JObject { ["newsId"] = newsId, ["commentValue"] = text };
                // Blocks on the post and throws on a non-success status, so a failed comment fails
                // the test at once.
                http.PostAsync(test.Server.Urls.First() + "/widget-api/news/comments", new StringContent(inhalt.ToString(), Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            }
        }

        /// <summary>
        /// Checks the condition about every 100 ms, so the default 15 seconds means roughly 150
        /// checks; once the deadline has passed a still-false condition fails the test with
        /// "condition not met".
        /// </summary>
        private static void WaitUntil(Func<bool> bedingung, int seconds = 15)
        {
            DateTime ende = DateTime.Now.AddSeconds(seconds);
            while (!bedingung())
            {
                Assert.True(DateTime.Now < ende, "condition not met");
                Thread.Sleep(100);
            }
        }

        /// <summary>The categories of the notifications the server still keeps for the user.</summary>
        private static string[] ServerBenachrichtigungen(AppTestHost test, string openId)
        {
            Zustand zustand = test.Server.Services.GetRequiredService<Zustand>();
            lock (zustand.Sperre)
            {
                // Filters by recipient so other users' notifications do not count, and returns
                // only the categories, such as task, news or chat.
                return zustand.Benachrichtigungen.Where(b => b.Empfaenger == openId).Select(b => b.Kategorie).ToArray();
            }
        }

        /// <summary>Another user writes in a chat, over a chat websocket of its own.</summary>
        private static void ChatNachricht(AppTestHost test, string user, string password, long chatId, params string[] texte)
        {
            using (var socket = test.Socket("/chat-ws", user, password))
            {
                foreach (string text in texte)
                {
                    // A fresh tmpId per message lets the loop below recognise the server's
                    // confirmation of this very message.
                    string tmpId = Guid.NewGuid().ToString("N");
                    var nachricht = new JObject { ["event"] = "chat.message.out", ["data"] = new JObject { ["tmpId"] = tmpId, ["chatId"] = chatId, ["message"] = text, ["type"] = "text" } };
                    socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(nachricht.ToString())), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                    // The server confirms to the sender with the tmpId once the message is stored and delivered.
                    var puffer = new byte[65536];
                    string empfangen = "";
                    // Receives are read until one contains the tmpId. Each receive is decoded on
                    // its own, and frames without the id, such as other events, are skipped.
                    while (!empfangen.Contains(tmpId))
                    {
                        WebSocketReceiveResult ergebnis = socket.ReceiveAsync(new ArraySegment<byte>(puffer), CancellationToken.None).Result;
                        empfangen = Encoding.UTF8.GetString(puffer, 0, ergebnis.Count);
                    }
                }
                // The socket is closed normally only after the last confirmation, when every
                // message has been stored.
                socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
            }
        }

        #endregion
    }
}
