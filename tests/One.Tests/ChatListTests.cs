/*
 * Checks the Chats tab: chat rows with last message, unread count, time stamp and status dot, the
 * tours view grouped by date and tour, the search that filters both views, the unread badge on the
 * tab, the list after a restart, and old tours dropped while offline. Other phones are played by
 * Kollege, which opens its own websocket to /chat-ws and sends raw event JSON, so changes reach
 * the server as from another device. Zeilen splits the host's screen items into rows so that
 * assertions can look at the lines of one chat's row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using One.Host;
using Plugin.Connectivity;
using Xunit;

namespace One.Tests
{
    /// <summary>The Chats tab: the chat list and the tours, against the server stand-in.</summary>
    public class ChatListTests
    {
        /// <summary>
        /// Both dates use the dd.MM.yyyy form of the tour headers and are taken once when the class
        /// loads; a header reads as the date, a space and the tour name.
        /// </summary>
        private static readonly string Heute = DateTime.Today.ToString("dd.MM.yyyy");
        private static readonly string Morgen = DateTime.Today.AddDays(1).ToString("dd.MM.yyyy");

        [Fact]
        public void ChatlisteZeigtDieChatsUndOeffnetChatInfosProfilUndNeuenChat()
        {
            using (var test = AppTestHost.Start())
            {
                // The other phone creates a 1:1 chat with a first message and is closed before the
                // app logs in.
                using (var ben = Kollege.Anmelden(test, "ben.pfleger", "ben123"))
                {
                    ben.Senden("chat.chats.create", new JObject { ["participants"] = new JArray(new JObject { ["openId"] = "anna.admin" }), ["firstMessage"] = "Hallo Anna" });
                }
                test.Login("anna.admin", "anna123");
                test.Do("tap Chats");
                test.WaitFor("Ben Pfleger");
                test.WaitFor("Team Frühdienst");
                // Zeile fails unless exactly one row shows the label; the group row must carry its
                // last message, an unread count of 1 and a time stamp, but no red status dot.
                List<string> gruppe = Zeile(test, "Team Frühdienst");
                Assert.Contains("label \"Alles klar, ich übernehme Frau Wagner mit.\"", gruppe);
                Assert.Contains("label \"1\"", gruppe);
                // The time stamp label has two digits each for day, month and year, a space, then
                // two digits each for hours and minutes.
                Assert.Contains(gruppe, z => Regex.IsMatch(z, "^label \"\\d\\d\\.\\d\\d\\.\\d\\d \\d\\d:\\d\\d\"$"));
                Assert.DoesNotContain("image \"red.png\"", gruppe);
                // A 1:1 row shows the partner's status dot: Ben's phone is offline.
                List<string> einzel = Zeile(test, "Ben Pfleger");
                Assert.Contains("label \"Hallo Anna\"", einzel);
                Assert.Contains("image \"red.png\"", einzel);

                // The row image leads to the partner's profile for a 1:1 chat and to the chat
                // information for a group; back returns to the list each time.
                TippeBild(test, "Ben Pfleger");
                test.WaitFor("UserInformationPage");
                test.Do("back");
                TippeBild(test, "Team Frühdienst");
                test.WaitFor("ChatInformationPage");
                test.Do("back");
                test.Do("tap ic_add.png");
                test.WaitFor("ChatsCreatePage");
                test.Do("back");
                test.Do("tap \"Team Frühdienst\"");
                // Tapping the row itself opens the message page titled with the chat name inside
                // the Chats tab's navigation page.
                test.WaitFor("page AppTabbedPage > OneNavigationPage > MessagePhonePage \"Team Frühdienst\"");
            }
        }

        [Fact]
        public void TourenNachTagGruppiertAufklappbarUndOeffnenDenChat()
        {
            using (var test = AppTestHost.Start())
            {
                using (var anna = Kollege.Anmelden(test, "anna.admin", "anna123"))
                {
                    // Klient 5001 is in tour T1F today and T1S tomorrow.
                    anna.Senden("chat.chats.create", new JObject { ["name"] = "Übergabe Wagner", ["patientId"] = 5001, ["participants"] = new JArray(new JObject { ["openId"] = "ben.pfleger" }) });
                }
                test.Login("anna.admin", "anna123");
                test.Do("tap Chats");
                // The car icon switches the tab from the chat list to the tours.
                test.WaitFor("ic_car.png");
                test.Do("tap ic_car.png");
                test.WaitFor(Morgen + " T1S");
                Assert.Contains(Heute + " T1F", test.Screen);
                Assert.Contains(Heute + " T2F", test.Screen);
                // Tours start collapsed, so the chat tied to the patient is not shown until its
                // tour is expanded.
                Assert.DoesNotContain("Übergabe Wagner", test.Screen);

                // Tapping a header expands it and the chat appears once in it; tapping the same
                // header again collapses it.
                test.Do("tap \"" + Heute + " T1F\"");
                test.WaitFor("Übergabe Wagner");
                Assert.Single(Zeilen(test, "Übergabe Wagner"));
                test.Do("tap \"" + Heute + " T1F\"");
                Assert.DoesNotContain("Übergabe Wagner", test.Screen);

                // The same chat is listed under tomorrow's tour too and opens from there.
                test.Do("tap \"" + Morgen + " T1S\"");
                test.WaitFor("Übergabe Wagner");
                test.Do("tap \"Übergabe Wagner\"");
                test.WaitFor("MessagePhonePage \"Übergabe Wagner\"");
            }
        }

        [Fact]
        public void SchnellZurueckZuDenChatsZeigtDieChatliste()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("anna.admin", "anna123");
                test.Do("tap Chats");
                test.WaitFor("Team Frühdienst");
                // The chats are tapped again while the switch to the tours still runs.
                test.Host.Invoke(() => test.Host.Screen.Execute("tap ic_car.png"));
                // Host.Invoke runs each tap on the app's main thread without waiting for idle, so
                // the second tap lands while the switch to the tours is still running; SpinUntil
                // waits up to 5 seconds for the icon that switches back.
                Assert.True(SpinWait.SpinUntil(() => test.Screen.Contains("ic_message.png"), 5000));
                test.Host.Invoke(() => test.Host.Screen.Execute("tap ic_message.png"));
                test.Host.WaitIdle();
                // After idle the screen must show the chat list again, not the tours.
                Assert.Contains("Team Frühdienst", test.Screen);
            }
        }

        [Fact]
        public void SucheFiltertChatsUndTourenNachDemNamen()
        {
            using (var test = AppTestHost.Start())
            {
                using (var anna = Kollege.Anmelden(test, "anna.admin", "anna123"))
                {
                    anna.Senden("chat.chats.create", new JObject { ["name"] = "Übergabe Wagner", ["patientId"] = 5001, ["participants"] = new JArray(new JObject { ["openId"] = "ben.pfleger" }) });
                }
                test.Login("anna.admin", "anna123");
                test.Do("tap Chats");
                test.WaitFor("Übergabe Wagner");
                test.WaitFor("Team Frühdienst");

                test.Do("tap ic_search.png");
                // The search ignores case: "TEAM" keeps just the group row, hides the other chat
                // and shows no no_results text.
                Suche(test, "TEAM");
                Assert.Single(Zeilen(test, "Team Frühdienst"));
                Assert.DoesNotContain("Übergabe Wagner", test.Screen);
                Assert.DoesNotContain(AppTestHost.Text("no_results"), test.Screen);

                Suche(test, "xyz");
                // With no match there is no row at all and the no_results text, not the empty-list
                // text keine_daten_vorhanden.
                Assert.DoesNotContain("row", test.Screen);
                Assert.Contains(AppTestHost.Text("no_results"), test.Screen);
                Assert.DoesNotContain(AppTestHost.Text("keine_daten_vorhanden"), test.Screen);

                // The tours keep the text: the chat is found by its name in the expanded tour.
                Suche(test, "wagner");
                // The search text is kept when switching to the tours, so expanding today's tour
                // shows the chat found by its name.
                test.Do("tap ic_car.png");
                test.WaitFor(Heute + " T1F");
                test.Do("tap \"" + Heute + " T1F\"");
                test.WaitFor("Übergabe Wagner");
                // A search without a match hides the chat but keeps the tour header.
                Suche(test, "xyz");
                Assert.DoesNotContain("Übergabe Wagner", test.Screen);
                Assert.Contains(Heute + " T1F", test.Screen);
                // ... and by its patient's name; opened from the tour, it keeps its patient in the chat list too.
                Suche(test, "schneider");
                // The patient's name also finds the chat in the tours.
                test.WaitFor("Übergabe Wagner");
                test.Do("tap \"Übergabe Wagner\"");
                test.WaitFor("MessagePhonePage");
                test.Do("back");
                // Back on the chat list the same patient search still finds exactly one row for
                // the chat.
                test.Do("tap ic_message.png");
                Suche(test, "schneider");
                Assert.Single(Zeilen(test, "Übergabe Wagner"));

                // An empty search restores the full list and takes away the no_results text.
                Suche(test, "");
                test.WaitFor("Team Frühdienst");
                Assert.Contains("Übergabe Wagner", test.Screen);
                Assert.DoesNotContain(AppTestHost.Text("no_results"), test.Screen);
            }
        }

        [Fact]
        public void UngeleseneSummierenSichImTabUndFallenBeimOeffnenWeg()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("anna.admin", "anna123");
                test.Do("tap Chats");
                // The badge starts at 1, the single unread message of the group.
                test.WaitFor("tab \"Chats\" selected badge \"1\"");
                using (var ben = Kollege.Anmelden(test, "ben.pfleger", "ben123"))
                {
                    // Two events: a message to chat 1 and a new 1:1 chat with a first message;
                    // both texts must show before the socket closes.
                    ben.Senden("chat.message.out", new JObject { ["chatId"] = 1, ["type"] = "text", ["message"] = "Bin gleich da", ["tmpId"] = "t-1" });
                    ben.Senden("chat.chats.create", new JObject { ["participants"] = new JArray(new JObject { ["openId"] = "anna.admin" }), ["firstMessage"] = "Hallo Anna" });
                    test.WaitFor("Hallo Anna");
                    test.WaitFor("Bin gleich da");
                }
                // The tab badge sums the rows: 2 unread in the group plus 1 in the new chat gives
                // 3.
                test.WaitFor("tab \"Chats\" selected badge \"3\"");
                Assert.Contains("label \"2\"", Zeile(test, "Team Frühdienst"));
                Assert.Contains("label \"1\"", Zeile(test, "Ben Pfleger"));

                test.Do("tap \"Team Frühdienst\"");
                test.WaitFor("MessagePhonePage");
                test.Do("back");
                // Opening the group clears its 2, so the badge drops to the 1 left in the 1:1
                // chat.
                test.WaitFor("tab \"Chats\" selected badge \"1\"");
                Assert.DoesNotContain("label \"2\"", Zeile(test, "Team Frühdienst"));
                Assert.Contains("label \"1\"", Zeile(test, "Ben Pfleger"));
            }
        }

        [Fact]
        public void NachDemNeustartHoltDieListeNurWasSichSeitherGeaendertHat()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("anna.admin", "anna123");
                test.Do("tap Chats");
                test.WaitFor("Team Frühdienst");

                // The app ends, and its sockets with it. While it is closed anna leaves the group on
                // another phone, and ben starts a chat with her.
                test.AppBeenden();
                // Two other phones make the changes while the app is closed; the sleep gives the
                // server time to handle both events before the sockets close.
                using (var anna = Kollege.Anmelden(test, "anna.admin", "anna123"))
                using (var ben = Kollege.Anmelden(test, "ben.pfleger", "ben123"))
                {
                    // chat.users.del with chatId 1 takes the sending user out of chat 1.
                    anna.Senden("chat.users.del", new JObject { ["chatId"] = 1 });
                    ben.Senden("chat.chats.create", new JObject { ["name"] = "Spätdienst", ["participants"] = new JArray(new JObject { ["openId"] = "anna.admin" }) });
                    Thread.Sleep(300);
                }

                // The app starts again against the same server and logs in anew.
                test.StartApp();
                test.Login("anna.admin", "anna123");
                test.Do("tap Chats");
                test.WaitFor("Spätdienst");
                // Polls for up to 5 seconds until the group row is gone; the loop head does both
                // the check and the sleeping.
                for (DateTime ende = DateTime.Now.AddSeconds(5); test.Screen.Contains("Team Frühdienst") && DateTime.Now < ende; Thread.Sleep(100))
                {
                }
                Assert.DoesNotContain("Team Frühdienst", test.Screen);
            }
        }

        [Fact]
        public async Task TourenVonGesternFallenOfflineWegTourenVonHeuteBleiben()
        {
            using (var test = AppTestHost.Start())
            {
                // CrossConnectivity.Current is static, so the finally block sets the connection
                // back even when an assertion fails, and later tests start connected.
                try
                {
                    test.Login("anna.admin", "anna123");
                    test.Do("tap Chats");
                    test.WaitFor("ic_car.png");
                    test.Do("tap ic_car.png");
                    test.WaitFor(Heute + " T1F");

                    // The phone loses its network; Android reports it on the main thread.
                    test.Host.Invoke(() => CrossConnectivity.Current.IsConnected = false);
                    // Switching to the chats and back loads the tours again while offline; today's
                    // tours still come from storage.
                    test.Do("tap ic_message.png");
                    test.Do("tap ic_car.png");
                    test.WaitFor(Heute + " T1F");

                    // The stored tours were fetched yesterday.
                    var speicher = new SqliteLocalDataManager(Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<Mitaro3Toolkit.IMitaroLogger>());
                    // Exactly three tours are stored at this point.
                    List<TourDto> touren = await speicher.GetTouren();
                    Assert.Equal(3, touren.Count);
                    // Every tour's lastRefresh is set to noon of the day before, in ticks, and
                    // saved back.
                    touren.ForEach(t => t.lastRefresh = DateTime.Today.AddDays(-1).AddHours(12).Ticks);
                    await speicher.SaveTourDtos(touren, true);

                    test.Do("tap ic_message.png");
                    test.Do("tap ic_car.png");
                    // Polls up to 5 seconds, letting the host go idle, until no tour header is
                    // left; the store must then be empty too, so the old tours are deleted and not
                    // only hidden.
                    for (DateTime ende = DateTime.Now.AddSeconds(5); test.Screen.Contains(" T1F") && DateTime.Now < ende; Thread.Sleep(100))
                    {
                        test.Host.WaitIdle();
                    }
                    Assert.DoesNotContain(" T1F", test.Screen);
                    Assert.Empty(await speicher.GetTouren());
                }
                finally
                {
                    test.Host.Invoke(() => CrossConnectivity.Current.IsConnected = true);
                    test.Host.WaitIdle();
                }
            }
        }

        /// <summary>Types into the header's search bar and presses enter; the list is filtered on the main thread.</summary>
        private static void Suche(AppTestHost test, string text)
        {
            // Enter submits the typed text; the short sleep and WaitIdle let the filtering on the
            // main thread finish before the caller reads the screen.
            test.Do("type searchBar " + text);
            test.Do("enter searchBar");
            Thread.Sleep(200);
            test.Host.WaitIdle();
        }

        /// <summary>The lines of each list row that shows the text.</summary>
        private static List<List<string>> Zeilen(AppTestHost test, string text)
        {
            var zeilen = new List<List<string>>();
            List<string> zeile = null;
            // Walks the screen items in order: a "row" opens a new collection, "group" and "list"
            // items close the open one so header lines stay out of rows, and any other item is
            // added as text to the open row, if there is one.
            foreach (ScreenItem item in test.Host.Screen.Items())
            {
                if (item.Kind == "row" || item.Kind == "group" || item.Kind == "list")
                {
                    zeile = item.Kind == "row" ? new List<string>() : null;
                    if (zeile != null)
                    {
                        zeilen.Add(zeile);
                    }
                }
                else
                {
                    zeile?.Add(item.ToString());
                }
            }
            // Only rows with a line equal to label "text" are returned, so part of a name does not
            // match.
            return zeilen.Where(z => z.Contains("label \"" + text + "\"")).ToList();
        }

        private static List<string> Zeile(AppTestHost test, string text)
        {
            // Assert.Single returns the one match and fails on none or several.
            return Assert.Single(Zeilen(test, text));
        }

        /// <summary>Taps the chat image, the first image of the row.</summary>
        private static void TippeBild(AppTestHost test, string text)
        {
            // The row's first line starting with "image " names the picture; stripping the prefix
            // turns a line like image "x.png" into the command tap "x.png".
            string bild = Zeile(test, text).First(z => z.StartsWith("image ", StringComparison.Ordinal));
            test.Do("tap " + bild.Substring("image ".Length));
        }
    }

    /// <summary>Another phone of a user, speaking straight to the chat websocket.</summary>
    internal sealed class Kollege : IDisposable
    {
        /// <summary>
        /// Each instance owns one client websocket to the chat endpoint, opened with the user's
        /// credentials through the test host.
        /// </summary>
        private readonly ClientWebSocket _socket;

        private Kollege(ClientWebSocket socket)
        {
            _socket = socket;
        }

        public static Kollege Anmelden(AppTestHost test, string benutzer, string passwort)
        {
            return new Kollege(test.Socket("/chat-ws", benutzer, passwort));
        }

        public void Senden(string ereignis, JObject daten)
        {
            // Wraps the data as {"event": name, "data": ...} and sends it as one complete text
            // message, blocking until it is sent.
            byte[] text = Encoding.UTF8.GetBytes(new JObject { ["event"] = ereignis, ["data"] = daten }.ToString());
            _socket.SendAsync(new ArraySegment<byte>(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        public void Dispose()
        {
            // A clean close, so the server sees the phone go.
            try
            {
                // The close waits at most 2 seconds; a failed close surfaces as AggregateException
                // from Wait and is dropped, so the socket is disposed either way.
                _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(2000);
            }
            catch (AggregateException)
            {
            }
            _socket.Dispose();
        }
    }
}
