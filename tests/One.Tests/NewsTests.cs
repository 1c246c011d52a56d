/*
 * Tests the News tab against the test server: the list order and title news, the detail page,
 * likes and comments, and how the tab behaves offline or when the server is gone. Each test logs
 * in through NewsTab and asserts on the screen text. Results are also checked against the server's
 * Zustand service, which holds the news entries with their likes and comments, and against the
 * app's local SQLite store, resolved from the app's container. Server state is changed directly
 * under Zustand.Sperre and then reloaded with the refresh icon. Tests that switch connectivity off
 * restore it in finally, because CrossConnectivity.Current is shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using One.Server;
using Plugin.Connectivity;
using Xunit;

namespace One.Tests
{
    /// <summary>The News tab: the list from the server, the detail page, like and comment (jobs 6, 7, 8).</summary>
    public class NewsTests
    {
        /// <summary>
        /// The seeded titles. The tests pair N1, N2 and N3 with the server ids n-1, n-2 and n-3; N3
        /// is the newest and N1 the oldest.
        /// </summary>
        const string N1 = "Neue Dienstkleidung ab März";
        const string N2 = "Fortbildung Wundmanagement";
        const string N3 = "Qualitätszirkel: Sturzprophylaxe";

        #region Jobs

        [Fact]
        public void NewsListeUndDetailKommenVomServer()
        {
            using (var test = NewsTab("ben.pfleger", "ben123"))
            {
                // The newest news is the title news above the list, the others follow newest first.
                string screen = test.Screen;
                // N3 must come before the list marker as the title news, and N2 then N1 inside the
                // list. The screen is passed as the message, so a failure prints it.
                Assert.True(screen.IndexOf(N3) < screen.IndexOf("list newsCollection") && screen.IndexOf("list newsCollection") < screen.IndexOf(N2) && screen.IndexOf(N2) < screen.IndexOf(N1), screen);
                // The news picture address must start with the test server's first URL.
                Assert.Contains("image \"" + test.Server.Urls.First() + "/media/news-n-2.png\"", screen);
                // Counts are "comments/likes": N3 and N1 have one of each, N2 has none.
                Assert.Equal("1/1", Zaehler(screen, N3));
                Assert.Equal("0/0", Zaehler(screen, N2));
                Assert.Equal("1/1", Zaehler(screen, N1));
                // The same three news must also be in the app's local store for organisation "1",
                // with N3 as the latest title. .Result blocks until each query completes.
                var db = (ISqliteHelper)test.Host.App.Container.Resolve(typeof(ISqliteHelper));
                Assert.Equal(N3, db.GetLatestNewsTitle("1").Result);
                Assert.Equal(3, db.GetAllNewsForOrganisation("1").Result.Count);

                // The title news: its content, and the comment's author from the project group.
                test.Do("tap " + N3);
                // Waiting for the comment author's display name ensures the author lookup has
                // finished before the content is asserted.
                test.WaitFor("Anna Admin");
                Assert.Contains("page AppTabbedPage > OneNavigationPage > NewsDetailPage", test.Screen);
                Assert.Contains("Der Qualitätszirkel hat den Expertenstandard Sturzprophylaxe überarbeitet.", test.Screen);
                Assert.Contains("Danke für die gute Zusammenfassung.", test.Screen);
                Assert.Empty(test.Host.Errors);
            }
        }

        [Fact]
        public void KommentarWirdGesendetGezeigtUndGezaehlt()
        {
            using (var test = NewsTab("ben.pfleger", "ben123"))
            {
                test.Do("tap " + N2);
                test.WaitFor("Es wurden noch keine Kommentare verfasst");
                test.Do("type \"Kommentar schreiben\" Ich bin dabei.");
                test.Do("tap ic_send.png");
                // Waits for the server to hold the comment, then takes its Id. The local row must
                // carry that same Id and the same text.
                Warte(() => News(test, "n-2").Kommentare.Count == 1);
                string id = News(test, "n-2").Kommentare[0].Id;
                var db = (ISqliteHelper)test.Host.App.Container.Resolve(typeof(ISqliteHelper));
                Warte(() => db.GetAllCommentsForNewsLocal("n-2").Result.Any(k => k.Id == id && k.CommentValue == "Ich bin dabei."));
                Assert.Equal("Ich bin dabei.", News(test, "n-2").Kommentare[0].Text);
                test.WaitFor("label \"Ich bin dabei.\"");
                Assert.True(test.Screen.Contains("label \"Ben Pfleger\""), test.Screen);
                // The detail page already shows one comment and no likes.
                Assert.Equal("1/0", Zaehler(test.Screen, N2));
                // The editor is emptied after a send.
                Assert.Contains("editor \"\"", test.Screen);

                // The emptied editor sends nothing.
                test.Do("tap ic_send.png");
                // A fixed sleep is used instead of Warte because the expected result is that
                // nothing changes; 300 ms gives any stray send time to show up.
                Thread.Sleep(300);
                Assert.Equal("1/0", Zaehler(test.Screen, N2));
                Assert.Single(News(test, "n-2").Kommentare);

                // A comment of spaces is sent and stored as any other.
                test.Do("type \"Kommentar schreiben\" \"   \"");
                test.Do("tap ic_send.png");
                Warte(() => News(test, "n-2").Kommentare.Count == 2);
                string leer = News(test, "n-2").Kommentare[1].Id;
                // The spaces-only comment is stored with its spaces intact, both on the server and
                // locally.
                Warte(() => db.GetAllCommentsForNewsLocal("n-2").Result.Any(k => k.Id == leer && k.CommentValue == "   "));
                Assert.Contains("label \"   \"", test.Screen);

                test.Do("back");
                // Back on the list, the count for N2 shows both comments sent from the detail
                // page.
                Assert.Equal("2/0", Zaehler(test.Screen, N2));
                Assert.Empty(test.Host.Errors);

                // The server gone: the comment goes off the list again and the text stays.
                test.Do("tap " + N2);
                test.WaitFor("label \"Ich bin dabei.\"");
                // With the server stopped, the send fails. Warte polls until the new label is
                // absent, and the typed text must still be in the editor.
                test.Server.StopAsync().Wait();
                test.Do("type \"Kommentar schreiben\" Nicht gesendet");
                test.Do("tap ic_send.png");
                Warte(() => !test.Screen.Contains("label \"Nicht gesendet\""));
                Assert.Contains("editor \"Nicht gesendet\"", test.Screen);
                Assert.Empty(test.Host.Errors);
            }
        }

        #endregion

        #region Regeln

        /// <summary>
        /// Refresh reloads from the server and sorts the news itself. A news with no entries shows
        /// the empty hint, and a refresh that failed on the network still lets the next refresh
        /// run.
        /// </summary>
        [Fact]
        public void AktualisierenLaedtNeuNeuesteZuerstUndOhneNewsDerHinweis()
        {
            using (var test = NewsTab("ben.pfleger", "ben123"))
            {
                Zustand z = Zustand(test);
                lock (z.Sperre)
                {
                    // Older than all, then newer than all: the server's order is not the seed's.
                    z.News.Add(new NewsEintrag { Id = "n-alt", Titel = "Alte News", Autor = "anna.admin", ErstelltAm = DateTime.Now.AddDays(-30) });
                    // n-neu is one minute newer than the newest seed, so it must become the title
                    // news. Both entries are appended at the end, so the expected order comes from
                    // the app's sorting, not from the list order.
                    z.News.Add(new NewsEintrag { Id = "n-neu", Titel = "Neueste News", Autor = "anna.admin", ErstelltAm = z.News.Max(n => n.ErstelltAm).AddMinutes(1) });
                }
                test.Do("tap ic_refresh.png");
                test.WaitFor("Alte News");
                string screen = test.Screen;
                Assert.True(screen.IndexOf("Neueste News") < screen.IndexOf("list newsCollection"), screen);
                Assert.True(screen.IndexOf("list newsCollection") < screen.IndexOf(N3) && screen.IndexOf(N3) < screen.IndexOf(N2)
                    && screen.IndexOf(N2) < screen.IndexOf(N1) && screen.IndexOf(N1) < screen.IndexOf("Alte News"), screen);
                // N3 appears exactly once: it has moved from the title into the list, with no
                // leftover title copy.
                Assert.Single(Regex.Matches(screen, Regex.Escape(N3)));
                Assert.DoesNotContain("Es wurden noch keine News verfasst", screen);

                lock (z.Sperre)
                {
                    z.News.Clear();
                }
                test.Do("tap ic_refresh.png");
                test.WaitFor("Es wurden noch keine News verfasst");
                Assert.DoesNotContain("Neueste News", test.Screen);
                Assert.DoesNotContain(N1, test.Screen);
                Assert.Empty(test.Host.Errors);

                // A refresh that fails on the network does not block the next one.
                test.Server.StopAsync().Wait();
                test.Do("tap ic_refresh.png");
                try
                {
                    CrossConnectivity.Current.IsConnected = false;
                    // Taps again until a dialog is pending, which shows that the failed refresh
                    // did not leave refreshing blocked.
                    Warte(() =>
                    {
                        test.Do("tap ic_refresh.png");
                        return test.Host.PendingDialog != null;
                    });
                    Assert.Equal(AppTestHost.Text("keine_internetverbindung"), test.Host.PendingDialog.Message);
                }
                finally
                {
                    CrossConnectivity.Current.IsConnected = true;
                }
            }
        }

        /// <summary>
        /// Offline, refresh gives the alert and then an inline hint, which the next online refresh
        /// removes. On the detail page, like and comment give the same alert and leave both the app
        /// and the server unchanged.
        /// </summary>
        [Fact]
        public void OhneInternetDerHinweisUndKeinLikeOderKommentar()
        {
            using (var test = NewsTab("ben.pfleger", "ben123"))
            {
                try
                {
                    CrossConnectivity.Current.IsConnected = false;
                    test.Do("tap ic_refresh.png");
                    test.WaitFor(AppTestHost.Text("keine_internetverbindung"));
                    Assert.Equal(AppTestHost.Text("achtung"), test.Host.PendingDialog.Title);
                    test.Do("answer OK");
                    // After the alert is confirmed, the page itself shows the no-internet hint.
                    test.WaitFor("Keine Internetverbindung. Bitte versuchen Sie es später erneut.");

                    // Back online, the refresh icon loads the list and the hint goes.
                    CrossConnectivity.Current.IsConnected = true;
                    test.Do("tap ic_refresh.png");
                    Warte(() => !test.Screen.Contains("Keine Internetverbindung. Bitte versuchen Sie es später erneut."));
                    test.WaitFor(N3);

                    // On the detail page offline: like and comment give the alert and change nothing.
                    test.Do("tap " + N2);
                    test.WaitFor("button \"Like\"");
                    CrossConnectivity.Current.IsConnected = false;
                    test.Do("tap Like");
                    test.WaitFor(AppTestHost.Text("keine_internetverbindung"));
                    test.Do("answer OK");
                    test.Do("type \"Kommentar schreiben\" Offline geschrieben");
                    test.Do("tap ic_send.png");
                    test.WaitFor(AppTestHost.Text("keine_internetverbindung"));
                    test.Do("answer OK");
                    // Nothing may have changed: the count is still 0/0, the editor keeps its text,
                    // and the server holds no like or comment for n-2.
                    Assert.Equal("0/0", Zaehler(test.Screen, N2));
                    Assert.Contains("editor \"Offline geschrieben\"", test.Screen);
                    Assert.Empty(News(test, "n-2").Likes);
                    Assert.Empty(News(test, "n-2").Kommentare);
                    Assert.Empty(test.Host.Errors);
                }
                finally
                {
                    CrossConnectivity.Current.IsConnected = true;
                }
            }
        }

        /// <summary>
        /// Like toggles in both directions on a list news and on the title news. After a reload,
        /// the title news takes its like icon and count from the server.
        /// </summary>
        [Fact]
        public void LikeSchaltetUmAuchBeiDerTitelNews()
        {
            using (var test = NewsTab("ben.pfleger", "ben123"))
            {
                // n-1 is liked by ben already: the first tap takes the like back, the second gives it again.
                test.Do("tap " + N1);
                test.WaitFor("button \"Like\"");
                test.Do("tap Like");
                Warte(() => !News(test, "n-1").Likes.Contains("ben.pfleger"));
                // After the like is taken back: zero likes, and the transparent icon.
                Assert.Equal("1/0", Zaehler(test.Screen, N1));
                Assert.Contains("image \"ic_like_transparent\"", test.Screen);
                test.Do("tap Like");
                Warte(() => News(test, "n-1").Likes.Contains("ben.pfleger"));
                Assert.Equal("1/1", Zaehler(test.Screen, N1));
                test.Do("back");
                Assert.Equal("1/1", Zaehler(test.Screen, N1));

                // The title news takes the new count too.
                test.Do("tap " + N3);
                test.WaitFor("button \"Like\"");
                test.Do("tap Like");
                // SetEquals requires exactly these two users, whatever their order.
                Warte(() => News(test, "n-3").Likes.SetEquals(new[] { "anna.admin", "ben.pfleger" }));
                test.Do("back");
                // Back on the list, the title news shows the like count from the detail page and
                // the filled icon.
                Assert.Equal("1/2", Zaehler(test.Screen, N3));
                Assert.Contains("image \"ic_like_white\"", test.Screen);

                // A reload takes the title news' icon from the server: the like is taken back elsewhere.
                lock (Zustand(test).Sperre)
                {
                    // The like is removed straight from server state under its lock, as if it had
                    // been taken back on another device.
                    News(test, "n-3").Likes.Remove("ben.pfleger");
                }
                test.Do("tap ic_refresh.png");
                Warte(() => test.Screen.Contains("image \"ic_like_transparent\""));
                // After the reload the count drops back to 1/1 and the icon turns transparent, so
                // the title news' state comes from the server rather than from the earlier tap.
                Assert.Equal("1/1", Zaehler(test.Screen, N3));
                Assert.Empty(test.Host.Errors);
            }
        }

        /// <summary>
        /// Logs in as the second test account. The comment on n-1 has no project group, so its
        /// author's name must still be resolved and shown.
        /// </summary>
        [Fact]
        public void KommentarautorAusDenBenutzernOhneProjektgruppe()
        {
            // For anna, ben's comment on n-1 (no project group) takes its author from the users of the
            // organisation and the local user table.
            using (var test = NewsTab("anna.admin", "anna123"))
            {
                test.Do("tap " + N1);
                test.WaitFor("Endlich! Gibt es auch Fleecejacken?");
                test.WaitFor("label \"Ben Pfleger\"");
                Assert.Empty(test.Host.Errors);
            }
        }

        #endregion

        /// <summary>Logs in and opens the News tab with the list loaded.</summary>
        static AppTestHost NewsTab(string user, string password)
        {
            // The host is returned undisposed; the caller owns it through using. Waiting for N1,
            // the oldest entry, waits for the end of the list.
            var test = AppTestHost.Start();
            test.Login(user, password);
            test.Do("tap News");
            test.WaitFor(N1);
            return test;
        }

        static Zustand Zustand(AppTestHost test)
        {
            return (Zustand)test.Server.Services.GetService(typeof(Zustand));
        }

        /// <summary>
        /// First throws if the id is missing. The lock covers only the search; callers read Likes
        /// and Kommentare of the result without it.
        /// </summary>
        static NewsEintrag News(AppTestHost test, string id)
        {
            Zustand z = Zustand(test);
            lock (z.Sperre)
            {
                return z.News.First(n => n.Id == id);
            }
        }

        /// <summary>The comment and like counts shown after a news title ("comments/likes").</summary>
        static string Zaehler(string screen, string titel)
        {
            // Finds the exact label line of the title, then takes the first two later lines that
            // are labels holding only digits. Substring(7, Length - 8) drops the leading `label "`
            // and the closing quote: `label "12"` gives "12", and the result reads like "12/3".
            // With only one numeric label after the title, a single number is returned.
            List<string> zeilen = screen.Split('\n').Select(z => z.Trim()).ToList();
            int i = zeilen.IndexOf("label \"" + titel + "\"");
            // A missing title fails here and prints the whole screen.
            Assert.True(i >= 0, titel + " not shown\n" + screen);
            return string.Join("/", zeilen.Skip(i + 1).Where(z => Regex.IsMatch(z, "^label \"\\d+\"$")).Take(2).Select(z => z.Substring(7, z.Length - 8)));
        }

        /// <summary>
        /// Same polling as in LoginTests, but with a fixed 10-second limit and checks every 50 ms.
        /// </summary>
        static void Warte(Func<bool> bedingung)
        {
            DateTime ende = DateTime.Now.AddSeconds(10);
            while (!bedingung())
            {
                Assert.True(DateTime.Now < ende, "not reached in 10 s");
                Thread.Sleep(50);
            }
        }
    }
}
