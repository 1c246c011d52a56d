/*
 * Message page tests run the app as one user on a simulated phone while a second user is driven
 * through the nested helper class over its own chat websocket and REST calls. That helper reads
 * frames on a background task into a blocking queue. Its wait methods move frames from the queue
 * into a list of already-read frames, which later waits search first. Each test opens chat 1,
 * exchanges text, images, files or read marks, and checks both the screen and the app's local
 * store. Waits on view-model state run on the UI thread through the host, while local-store checks
 * poll off it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using One.ViewModels;
using Xunit;

namespace One.Tests
{
    /// <summary>
    /// The message page (jobs 14–16): ben.pfleger on the phone in chat 1 "Team Frühdienst";
    /// anna.admin, the other user, on a websocket of her own.
    /// </summary>
    public class MessageTests
    {
        /// <summary>
        /// Id of the group chat the tests open; also the default chat for the helper's Schreiben.
        /// </summary>
        private const long CHAT = 1;

        #region Helfer
        /// <summary>The other user: signs on over REST and talks on the chat websocket.</summary>
        private sealed class ZweiterNutzer : IDisposable
        {
            private ClientWebSocket _socket;
            /// <summary>
            /// Filled only by the receive task, one parsed JSON object per complete websocket
            /// message; emptied by Erwarten and Kam.
            /// </summary>
            private readonly BlockingCollection<JObject> _eingang = new BlockingCollection<JObject>();
            /// <summary>
            /// Frames taken from the queue but not yet matched. They are searched before the queue,
            /// so a frame that came while waiting for another event is not lost. Only the test
            /// thread uses this list.
            /// </summary>
            private readonly List<JObject> _gelesen = new List<JObject>();
            private string _server;
            private string _token;

            /// <summary>
            /// Fetches a REST token and opens a chat socket for the user, then starts the receive
            /// loop on the thread pool without awaiting it; the loop ends when the socket closes or
            /// throws a websocket error.
            /// </summary>
            public static ZweiterNutzer Anmelden(AppTestHost test, string name, string passwort)
            {
                var nutzer = new ZweiterNutzer { _server = test.Server.Urls.First(), _token = test.Token(name, passwort), _socket = test.Socket("/chat-ws", name, passwort) };
                Task.Run(nutzer.Empfangen);
                return nutzer;
            }

            private async Task Empfangen()
            {
                var puffer = new byte[1 << 16];
                var text = new StringBuilder();
                try
                {
                    while (_socket.State == WebSocketState.Open)
                    {
                        WebSocketReceiveResult r = await _socket.ReceiveAsync(new ArraySegment<byte>(puffer), CancellationToken.None);
                        if (r.MessageType == WebSocketMessageType.Close)
                        {
                            break;
                        }
                        // A websocket message can arrive in several fragments; text is collected
                        // until EndOfMessage and only then parsed, so each queued item is one
                        // whole JSON frame.
                        text.Append(Encoding.UTF8.GetString(puffer, 0, r.Count));
                        if (r.EndOfMessage)
                        {
                            _eingang.Add(JObject.Parse(text.ToString()));
                            text.Clear();
                        }
                    }
                }
                catch (WebSocketException)
                {
                }
            }

            public void Senden(string ereignis, JToken daten)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(new JObject { ["event"] = ereignis, ["data"] = daten }.ToString());
                // Sends are serialised on the socket, because a websocket allows only one send in
                // flight at a time; receiving runs separately.
                lock (_socket)
                {
                    _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                }
            }

            public void Schreiben(string text, long chatId = CHAT)
            {
                // Each message carries a new tmpId; the tests match the delivered frame by its
                // text, not by this id.
                Senden("chat.message.out", new JObject { ["chatId"] = chatId, ["message"] = text, ["type"] = "text", ["tmpId"] = Guid.NewGuid().ToString() });
            }

            /// <summary>Uploads a file as the other clients do and returns its URL.</summary>
            public string Hochladen(string name, byte[] inhalt)
            {
                using (var http = new HttpClient())
                using (var form = new MultipartFormDataContent())
                {
                    // The file goes in the form field upfile, the session token goes in the
                    // iPlanetDirectoryPro cookie, and the response's id field is returned as the
                    // file's URL.
                    form.Add(new ByteArrayContent(inhalt), "upfile", name);
                    var anfrage = new HttpRequestMessage(HttpMethod.Post, _server + "/chat-api/fileupload") { Content = form };
                    anfrage.Headers.Add("Cookie", "iPlanetDirectoryPro=" + _token);
                    return (string)JObject.Parse(http.SendAsync(anfrage).Result.Content.ReadAsStringAsync().Result)["id"];
                }
            }

            /// <summary>Waits for a frame of that event whose data passes the check; frames read before stay readable.</summary>
            public JToken Erwarten(string ereignis, Func<JToken, bool> pruefung = null, int sekunden = 10)
            {
                DateTime ende = DateTime.Now.AddSeconds(sekunden);
                while (true)
                {
                    // A matching already-read frame is removed so the same frame cannot satisfy
                    // two waits.
                    JObject frame = _gelesen.FirstOrDefault(f => (string)f["event"] == ereignis && (pruefung == null || pruefung(f["data"])));
                    if (frame != null)
                    {
                        _gelesen.Remove(frame);
                        return frame["data"];
                    }
                    TimeSpan rest = ende - DateTime.Now;
                    // Fails the test, naming the event, when the deadline has passed or the queue
                    // stays empty for the time left. A frame that does not match is kept in the
                    // read list for later waits.
                    Assert.True(rest > TimeSpan.Zero && _eingang.TryTake(out frame, rest), "anna got no " + ereignis);
                    _gelesen.Add(frame);
                }
            }

            /// <summary>Whether a matching frame came within the time (a short wait for something that must not come).</summary>
            public bool Kam(string ereignis, Func<JToken, bool> pruefung, int millisekunden)
            {
                DateTime ende = DateTime.Now.AddMilliseconds(millisekunden);
                while (true)
                {
                    // Unlike Erwarten, a match stays in the read list and the check may not be
                    // null; false means no matching frame came within the time.
                    if (_gelesen.Any(f => (string)f["event"] == ereignis && pruefung(f["data"])))
                    {
                        return true;
                    }
                    TimeSpan rest = ende - DateTime.Now;
                    // Returns false as soon as the time is used up, even if frames are still
                    // waiting in the queue.
                    if (rest <= TimeSpan.Zero || !_eingang.TryTake(out JObject frame, rest))
                    {
                        return false;
                    }
                    _gelesen.Add(frame);
                }
            }

            public void Dispose()
            {
                _socket.Dispose();
            }
        }

        private static ZweiterNutzer Anna(AppTestHost test)
        {
            return ZweiterNutzer.Anmelden(test, "anna.admin", "anna123");
        }

        /// <summary>ben logs in and opens chat 1 from the chat list, as a user does.</summary>
        private static void ChatOeffnen(AppTestHost test)
        {
            // Waiting for a known older message of the chat proves its history has loaded before
            // the test goes on.
            test.Login("ben.pfleger", "ben123");
            test.Do("tap Chats");
            test.WaitFor("Team Frühdienst");
            test.Do("tap \"Team Frühdienst\"");
            test.WaitFor("Alles klar, ich übernehme Frau Wagner mit.");
        }

        private static MessagePhonePageViewModel Seite(AppTestHost test)
        {
            // Assumes the message page is the last shown page; the cast throws otherwise.
            return test.Host.Invoke(() => (MessagePhonePageViewModel)test.Host.ShownPages().Last().BindingContext);
        }

        private static void Schreiben(AppTestHost test, string text)
        {
            // Types into the field found by its localized placeholder, then taps the send icon.
            test.Do("type \"" + AppTestHost.Text("nachricht_schreiben") + "\" " + text);
            test.Do("tap ic_send.png");
        }

        /// <summary>Waits for a condition on the local store, off the main thread (its queries finish there).</summary>
        private static void Gespeichert(Func<bool> bedingung, string was)
        {
            // Checks about every 100 ms and fails with "not stored: " and the description once 10
            // seconds have passed.
            DateTime ende = DateTime.Now.AddSeconds(10);
            while (!bedingung())
            {
                Assert.True(DateTime.Now < ende, "not stored: " + was);
                Thread.Sleep(100);
            }
        }

        private static void Warten(AppTestHost test, Func<bool> bedingung, string was, int sekunden = 10)
        {
            DateTime ende = DateTime.Now.AddSeconds(sekunden);
            // Evaluates the condition on the UI thread each round and waits for the host to go
            // idle between rounds, so queued UI work can change the view model. The failure
            // message carries the screen dump.
            while (!test.Host.Invoke(bedingung))
            {
                Assert.True(DateTime.Now < ende, "not reached: " + was + "\n" + test.Screen);
                Thread.Sleep(100);
                test.Host.WaitIdle();
            }
        }
        #endregion

        private static UserDto Teilnehmer(ChatDto chat, string openId)
        {
            // Single throws if the user is missing from the participants or listed twice.
            return chat.participants.Single(p => p.openId == openId);
        }

        /// <summary>
        /// A text sent on the phone reaches the other user as chat.message.in with the phone user
        /// as submitter. The reply appears with the sender's name prefix and ends up in the local
        /// store.
        /// </summary>
        [Fact]
        public void TextSendenUndEmpfangen()
        {
            using (var test = AppTestHost.Start())
            using (var anna = Anna(test))
            {
                ChatOeffnen(test);

                Schreiben(test, "Hallo Anna");
                Assert.Contains("Hallo Anna", test.Screen);
                JToken angekommen = anna.Erwarten("chat.message.in", d => (string)d["message"] == "Hallo Anna");
                Assert.Equal("ben.pfleger", (string)angekommen["submitter"]["openId"]);

                anna.Schreiben("Hallo Ben");
                test.WaitFor("Hallo Ben");
                Assert.Contains("Anna Admin - ", test.Screen);
                var lokal = new SqliteLocalDataManager(new Mitaro3Toolkit.MitaroLogger().getLogger());
                // The store query must yield exactly one message, and it must be the reply.
                Gespeichert(() => lokal.GetMessagesForChat(CHAT, 0, 1).Result.Single().message == "Hallo Ben", "received message");
            }
        }

        /// <summary>
        /// Picking from the gallery sends an image that the other user receives with a
        /// /media/upload- URL, and tapping it opens a full-screen page showing a local copy
        /// prefixed voll_. A file posted by the other user is downloaded after a confirmation and
        /// handed to sharing.
        /// </summary>
        [Fact]
        public void BildSendenVollbildUndDateiTeilen()
        {
            using (var test = AppTestHost.Start())
            using (var anna = Anna(test))
            {
                ChatOeffnen(test);

                test.Do("tap ic_attach_file.png");
                // The attach icon raises a choice, answered with the localized gallery option.
                test.Host.Answer(AppTestHost.Text("gallerie"));
                JToken bild = anna.Erwarten("chat.message.in", d => (string)d["type"] == "image");
                string url = (string)bild["image"];
                Assert.Contains("/media/upload-", url);
                test.WaitFor("image \"" + url + "\"");

                test.Do("tap " + url);
                test.WaitFor("ImageVollbildPage");
                string vollbild = System.IO.Path.Combine(test.AppData, "public", "voll_" + System.IO.Path.GetFileName(url));
                test.WaitFor("image webViewImage \"" + vollbild + "\"");
                Assert.True(System.IO.File.Exists(vollbild));
                test.Do("tap ic_back.png");

                // A file from another client: tapped, downloaded and handed to the share sheet.
                byte[] inhalt = Encoding.UTF8.GetBytes("Dienstplan KW 50");
                string datei = anna.Hochladen("dienstplan.txt", inhalt);
                anna.Senden("chat.message.out", new JObject { ["chatId"] = CHAT, ["type"] = "file", ["src"] = datei, ["message"] = "dienstplan.txt" });
                test.WaitFor(datei);
                var ausgabe = new System.IO.StringWriter();
                // Sharing shows up here only as a "[Teilen] <path>" line on the console, so
                // console output is captured; finally restores the previous writer even if a step
                // fails.
                System.IO.TextWriter vorher = Console.Out;
                Console.SetOut(ausgabe);
                try
                {
                    test.Do("tap " + datei);
                    Assert.Equal(AppTestHost.Text("abfrage_download_file"), test.Host.PendingDialog?.Message);
                    test.Host.Answer(AppTestHost.Text("herunterladen"));
                    test.Host.WaitIdle();
                }
                finally
                {
                    Console.SetOut(vorher);
                }
                // The download keeps the uploaded file name under the public app-data folder and
                // must match the sent bytes exactly.
                string lokal = System.IO.Path.Combine(test.AppData, "public", System.IO.Path.GetFileName(datei));
                Assert.Equal(inhalt, System.IO.File.ReadAllBytes(lokal));
                Assert.Contains("[Teilen] " + lokal, ausgabe.ToString());
            }
        }

        /// <summary>
        /// An unread message shows a count of 1 in the chat list. Opening the chat, and each
        /// message that comes in while it is open, makes the server send the other user a chat.get
        /// whose phone-user participant has a read time at least the message's timestamp.
        /// </summary>
        [Fact]
        public void LesebestaetigungBeimOeffnenUndBeiJederNachricht()
        {
            using (var test = AppTestHost.Start())
            using (var anna = Anna(test))
            {
                test.Login("ben.pfleger", "ben123");
                test.Do("tap Chats");
                test.WaitFor("Team Frühdienst");

                // A message in a closed chat counts as unread.
                anna.Schreiben("Bitte lesen");
                // The server's timestamp on the delivered frame is the lower bound for the read
                // time checked below.
                long zeit = (long)anna.Erwarten("chat.message.in", d => (string)d["message"] == "Bitte lesen")["timestamp"];
                test.WaitFor("Bitte lesen");
                Assert.Contains("label \"1\"", test.Screen);

                // Opening the chat reads it: anna sees ben's read time.
                test.Do("tap \"Team Frühdienst\"");
                test.WaitFor("Alles klar, ich übernehme Frau Wagner mit.");
                anna.Erwarten("chat.get", d => Teilnehmer(d.ToObject<ChatDto>(), "ben.pfleger").lastMessageReadAt >= zeit);

                // So does every message that comes into the open chat.
                anna.Schreiben("Noch eine");
                zeit = (long)anna.Erwarten("chat.message.in", d => (string)d["message"] == "Noch eine")["timestamp"];
                test.WaitFor("Noch eine");
                anna.Erwarten("chat.get", d => Teilnehmer(d.ToObject<ChatDto>(), "ben.pfleger").lastMessageReadAt >= zeit);
                // ben's own unread count is cleared too: the Chats tab shows none.
                var lokal = new SqliteLocalDataManager(new Mitaro3Toolkit.MitaroLogger().getLogger());
                Gespeichert(() => Teilnehmer(lokal.getChatById(CHAT).Result, "ben.pfleger").lastMessageReadAt >= zeit, "ben read");
                test.WaitFor("tab \"Chats\" selected badge \"0\"");

                // ben's chat data (the read marks of the information page) follows anna's reading.
                Schreiben(test, "Gelesen?");
                // A new own message resets the other user's read mark in the phone's chat data to
                // null; after the other user sends chat.messages.read, that data must show the
                // last message as read.
                Warten(test, () => Teilnehmer(Seite(test).SelectedChat, "anna.admin").lastMessageReadAt == null, "anna unread");
                anna.Senden("chat.messages.read", new JObject { ["chatId"] = CHAT });
                Warten(test, () => Teilnehmer(Seite(test).SelectedChat, "anna.admin").isLastMessageRead, "anna read");
            }
        }

        /// <summary>
        /// Sending adds a waiting bubble that turns to status sent once the server confirms it by
        /// tmpId. That bubble is updated in place, so no row is added, and the offline copy is
        /// removed from the store.
        /// </summary>
        [Fact]
        public void BestaetigungPerTmpIdErsetztDieWartendeNachricht()
        {
            using (var test = AppTestHost.Start())
            {
                ChatOeffnen(test);
                var lokal = new SqliteLocalDataManager(new Mitaro3Toolkit.MitaroLogger().getLogger());
                int zeilen = test.Host.Invoke(() => Seite(test).Messages.Count);

                // Empty or blank text does nothing.
                test.Do("tap ic_send.png");
                Schreiben(test, "   ");
                Assert.Equal(zeilen, test.Host.Invoke(() => Seite(test).Messages.Count));

                Schreiben(test, "Bestaetigt");
                // The bubble object is kept and its status is checked below, so the confirmation
                // must update this very instance.
                MessageDto blase = test.Host.Invoke(() => Seite(test).Messages.Last());
                Warten(test, () => blase.status == "sent", "confirmed");
                Assert.Equal(zeilen + 1, test.Host.Invoke(() => Seite(test).Messages.Count));
                Gespeichert(() => lokal.GetOfflineMessages().Result.Count == 0, "offline copy removed");

                // Opened again, the message is there once: the server's copy, no waiting one.
                test.Do("tap ic_back.png");
                test.Do("tap \"Team Frühdienst\"");
                test.WaitFor("Bestaetigt");
                // A short pause and an idle wait give any late duplicate time to appear before
                // counting.
                Thread.Sleep(500);
                test.Host.WaitIdle();
                Assert.Single(test.Host.Invoke(() => Seite(test).Messages.Where(m => m.message == "Bestaetigt").ToList()));
            }
        }

        /// <summary>
        /// 45 messages, 2 already in the chat plus 43 new, load newest 20 first, and the next page
        /// is fetched into the store in the background. Each load-older tap shows the fetched page
        /// and fetches the next one, until all 45 show and the button is gone.
        /// </summary>
        [Fact]
        public void SeitenweiseLadenMitMehrLaden()
        {
            using (var test = AppTestHost.Start())
            using (var anna = Anna(test))
            {
                // The pages are bounded by timestamps, so each message gets its own millisecond.
                for (int i = 1; i <= 43; i++)
                {
                    anna.Schreiben("Nachricht " + i);
                    // Waiting for each delivery before the next send keeps the messages in order.
                    anna.Erwarten("chat.message.in", d => (string)d["message"] == "Nachricht " + i);
                    Thread.Sleep(2);
                }
                // Creates a one-to-one chat with the phone user, used below to check that another
                // chat's message does not move chat 1's pages.
                anna.Senden("chat.chats.create", new JObject { ["participants"] = new JArray(new JObject { ["openId"] = "ben.pfleger" }) });
                long einzelchat = (long)anna.Erwarten("chat.chats.create")["chatId"];
                test.Login("ben.pfleger", "ben123");
                test.Do("tap Chats");
                test.WaitFor("Team Frühdienst");
                test.Do("tap \"Team Frühdienst\"");
                test.WaitFor("Nachricht 43");

                // The newest 20 first, oldest on top.
                string[] erwartet = new[] { "Guten Morgen zusammen! Heute ist Tour 2 etwas länger.", "Alles klar, ich übernehme Frau Wagner mit." }
                    .Concat(Enumerable.Range(1, 43).Select(i => "Nachricht " + i)).ToArray();
                // Skipping 25 of the 45 expected texts leaves the newest 20, Nachricht 24 to
                // Nachricht 43, oldest first.
                Assert.Equal(erwartet.Skip(25), test.Host.Invoke(() => Seite(test).Messages.Select(m => m.message).ToList()));
                string mehr = AppTestHost.Text("load_older_messages");
                test.WaitFor(mehr);

                // The next page was fetched in the background; "mehr laden" shows it.
                var lokal = new SqliteLocalDataManager(new Mitaro3Toolkit.MitaroLogger().getLogger());
                // 20 shown plus 20 prefetched makes 40 stored rows for chat 1.
                Gespeichert(() => lokal.GetCountMessagesForChat(CHAT).Result == 40, "second page stored");

                // A message of another chat does not move this chat's pages.
                anna.Schreiben("Kurze Frage", einzelchat);
                // The other chat's message is stored under its own id; the pause and idle wait let
                // any reaction to it settle before paging on.
                Gespeichert(() => lokal.GetCountMessagesForChat(einzelchat).Result == 1, "other chat's message stored");
                Thread.Sleep(500);
                test.Host.WaitIdle();

                test.Do("tap \"" + mehr + "\"");
                Warten(test, () => Seite(test).Messages.Count == 40, "second page shown");
                // After 40 are shown the last 5 are fetched, so 45 are stored and one more tap
                // shows them.
                Gespeichert(() => lokal.GetCountMessagesForChat(CHAT).Result == 45, "third page stored");
                test.WaitFor(mehr);
                test.Do("tap \"" + mehr + "\"");
                Warten(test, () => Seite(test).Messages.Count == 45, "all loaded");
                Assert.Equal(erwartet, test.Host.Invoke(() => Seite(test).Messages.Select(m => m.message).ToList()));
                Assert.DoesNotContain(mehr, test.Screen);
            }
        }

        /// <summary>
        /// The phone loses its network as a phone does: the flag goes off and the open chat socket
        /// dies with it (a flag alone would leave the stand-in's loopback socket open).
        /// </summary>
        private static void NetzWeg(AppTestHost test)
        {
            // Both steps run on the UI thread: the connectivity flag goes false and the app's
            // websocket manager is closed; WaitIdle then lets the app react.
            test.Host.Invoke(() =>
            {
                Plugin.Connectivity.CrossConnectivity.Current.IsConnected = false;
                Mitaro3Toolkit.DependencyServiceManager.DependencyService.Get<IWebsocketManager>().close();
            });
            test.Host.WaitIdle();
        }

        /// <summary>
        /// Without a network a sent message stays in progress, is the only offline message in the
        /// store, survives reopening the chat, and does not reach the other user within 500 ms.
        /// Setting the flag back sends the queue, confirms the bubble and empties the store. The
        /// loop runs twice, once for the first connect after login and once for a later reconnect.
        /// </summary>
        [Fact]
        public void OhneNetzBleibtDieNachrichtInDerWarteschlangeUndGehtBeimVerbindenRaus()
        {
            using (var test = AppTestHost.Start())
            using (var anna = Anna(test))
            {
                ChatOeffnen(test);
                var lokal = new SqliteLocalDataManager(new Mitaro3Toolkit.MitaroLogger().getLogger());
                try
                {
                    // The first connect after the login logs in again, every later one reconnects;
                    // both send the queue.
                    foreach (string text in new[] { "Offline-Gruss", "Noch ein Gruss" })
                    {
                        NetzWeg(test);
                        Schreiben(test, text);
                        Assert.Equal("progress", test.Host.Invoke(() => Seite(test).Messages.Last()).status);

                        // Opened again without a network, the chat shows the waiting message from the store.
                        test.Do("tap ic_back.png");
                        test.Do("tap \"Team Frühdienst\"");
                        test.WaitFor(text);
                        MessageDto blase = test.Host.Invoke(() => Seite(test).Messages.Single(m => m.message == text));
                        Assert.Equal("progress", blase.status);
                        Assert.Equal(new[] { text }, lokal.GetOfflineMessages().Result.Select(m => m.message));
                        // Kam with 500 ms is a short negative check; a frame that comes later
                        // stays in the read list and is matched by Erwarten below.
                        Assert.False(anna.Kam("chat.message.in", d => (string)d["message"] == text, 500));

                        // Only the flag is restored; reconnecting and sending the queue are left
                        // to the app.
                        test.Host.Invoke(() => Plugin.Connectivity.CrossConnectivity.Current.IsConnected = true);
                        anna.Erwarten("chat.message.in", d => (string)d["message"] == text);
                        // The bubble read from the reopened page is the one the confirmation must
                        // update.
                        Warten(test, () => blase.status == "sent", "confirmed: " + text);
                        Assert.Empty(lokal.GetOfflineMessages().Result);
                    }

                    // One socket again: a message comes once.
                    anna.Schreiben("Nach dem Netz");
                    test.WaitFor("Nach dem Netz");
                    Thread.Sleep(500);
                    test.Host.WaitIdle();
                    // After two reconnects only one socket may deliver, otherwise the message
                    // would show twice.
                    Assert.Single(test.Host.Invoke(() => Seite(test).Messages.Where(m => m.message == "Nach dem Netz").ToList()));
                }
                finally
                {
                    // The flag is reset in finally so that a failed assertion does not leave it
                    // off.
                    Plugin.Connectivity.CrossConnectivity.Current.IsConnected = true;
                }
            }
        }
    }
}
