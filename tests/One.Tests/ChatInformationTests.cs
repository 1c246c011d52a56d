/*
 * Drives the app through its test host to check chat 1's information page: what the owner and a
 * plain member see, removing and adding participants, the chat image, and leaving the group from
 * the list, from the page, or by being removed from another phone. Each test starts its own host
 * in a using block, logs in, sends text commands such as tap, swipe and answer, and asserts on the
 * rendered screen text, on the server's chat and on the chat stored locally. Set-ups edit the
 * server's participant list directly under its lock, and waits go through WarteBis polling or the
 * host's WaitFor.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Mitaro3Toolkit;
using Newtonsoft.Json.Linq;
using One.Server;
using Prism.Events;
using Xunit;

namespace One.Tests
{
    /// <summary>
    /// Jobs 17 and 18: a group's information page with its participants, the owner's changes, and
    /// leaving a group, against chat 1 "Team Frühdienst" (anna.admin owner, ben.pfleger, clara.kraft).
    /// </summary>
    public class ChatInformationTests
    {
        /// <summary>
        /// The owner's path in one run: the rows of the page, removing a member after a
        /// confirmation, and adding members back through the selection page, checking the screen,
        /// the info bar and the server's chat each time.
        /// </summary>
        [Fact]
        public void BesitzerSiehtTeilnehmerUndAendertSie()
        {
            using (var test = AppTestHost.Start())
            {
                OeffneInfoAlsBesitzer(test, "anna.admin", "anna123");
                string seite = test.Screen;
                Assert.Contains("label \"3 Teilnehmer\"", seite);
                // The own row: status dot, "Du", the admin badge and the read mark.
                Assert.Contains("row 2 actions \"Anna Admin entfernen\"", seite);
                // Each string matches consecutive screen lines, the later ones indented by four
                // spaces, so the order of status dot, name, badge and read icon inside a row is
                // part of what is checked.
                Assert.Contains("image \"green.png\"\n    label \"Du\"\n    label \"Admin\"\n    icon \"ic_done_all.png\"", seite);
                Assert.Contains("image \"red.png\"\n    label \"Ben Pfleger\"\n    icon \"ic_done_all.png\"", seite);
                // The add row has no remove action.
                Assert.Contains("row 1\n    image \"add_group.png\"", seite);

                test.Do("swipe \"Ben Pfleger\" \"Ben Pfleger entfernen\"");
                // The swipe only opens a confirmation; the removal is sent after the yes answer on
                // the next line.
                Assert.Equal(AppTestHost.Text("teilnehmer_entfernen_title"), test.Host.PendingDialog.Title);
                test.Do("answer " + AppTestHost.Text("ja"));
                test.WaitFor("label \"2 Teilnehmer\"");
                Assert.DoesNotContain("Ben Pfleger", test.Screen);
                Assert.Equal("[MessageBar:Info] : Der Chat wurde aktualisiert.", MessageBar.LastMessage);
                // FirstOrDefault yields null once no participant with that id is left in the
                // server's chat.
                Assert.Null(ChatVonServer(test).Teilnehmer.FirstOrDefault(t => t.OpenId == "ben.pfleger"));

                // Adding him again: the members are preselected; with nobody selected, saving is refused.
                test.Do("tap \"Teilnehmer hinzufügen...\"");
                // The selection page starts with the current members checked and the removed
                // member unchecked.
                test.WaitFor("label \"Ben Pfleger\"\n    checkbox \"unchecked\"");
                Assert.Contains("label \"Clara Kraft\"\n    checkbox \"checked\"", test.Screen);
                // Tapping both checked members clears the whole selection, so saving shows the
                // keine_teilnehmer message instead of sending anything.
                test.Do("tap \"Anna Admin\"");
                test.Do("tap \"Clara Kraft\"");
                test.Do("tap ic_save.png");
                Assert.Equal(AppTestHost.Text("keine_teilnehmer"), test.Host.PendingDialog.Message);
                test.Do("answer OK");
                // The selection is now the other member plus the removed one, with the owner still
                // unchecked; the count going from 2 back to 3 shows the owner stays in the chat
                // without being selected.
                test.Do("tap \"Clara Kraft\"");
                test.Do("tap \"Ben Pfleger\"");
                test.Do("tap ic_save.png");
                test.WaitFor("label \"3 Teilnehmer\"");
                Assert.Contains("label \"Ben Pfleger\"", test.Screen);
            }
        }

        [Fact]
        public void GesuchterTeilnehmerKommtZuDenAnderenHinzu()
        {
            using (var test = AppTestHost.Start())
            {
                // The members hidden by the search stay selected and stay in the chat.
                OeffneInfoAlsBesitzer(test, "anna.admin", "anna123");
                test.Do("tap \"Teilnehmer hinzufügen...\"");
                test.WaitFor("label \"Clara Kraft\"\n    checkbox \"checked\"");
                test.Do("tap ic_search.png");
                test.Do("type \"" + AppTestHost.Text("teilnehmer_suchen") + "\" David");
                test.Do("tap \"David Hauswirt\"");
                // This cancels the search field only; the page and its selection remain, so saving
                // sends the members checked before the search plus the one picked in it: 3 + 1 = 4
                // participants.
                test.Do("tap " + AppTestHost.Text("abbrechen"));
                test.Do("tap ic_save.png");
                test.WaitFor("label \"4 Teilnehmer\"");
                Assert.Contains("label \"Clara Kraft\"", test.Screen);
            }
        }

        [Fact]
        public void MitgliedVerlaesstGruppeAusDerListe()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                test.Do("tap Chats");
                test.WaitFor("Team Frühdienst");

                // Swiping the chat's row in the list offers leaving; the action sheet must have
                // exactly these two buttons in this order.
                test.Do("swipe \"Team Frühdienst\" \"Gruppe verlassen\"");
                Assert.Equal(new[] { "Gruppe verlassen", "Abbrechen" }, test.Host.PendingDialog.Buttons);
                test.Do("answer \"Gruppe verlassen\"");
                // Waits for the info bar's success text before looking at the list and the stores.
                WarteBis(test, () => MessageBar.LastMessage == "[MessageBar:Success] : Sie haben die Gruppe verlassen.");
                Assert.DoesNotContain("Team Frühdienst", test.Screen);
                // The stored copy of chat 1 reads back with chatId 0 once the app has dropped the
                // chat locally; the tests here treat 0 as not stored.
                Assert.Equal(0, GespeicherterChat(test).chatId);
                Assert.Null(ChatVonServer(test).Teilnehmer.FirstOrDefault(t => t.OpenId == "ben.pfleger"));
            }
        }

        [Fact]
        public void NurDerBesitzerAendertTeilnehmerUndBild()
        {
            using (var test = AppTestHost.Start())
            {
                // A member: no add row, no remove action, the image opens at once.
                test.Login("ben.pfleger", "ben123");
                test.Do("tap Chats");
                test.WaitFor("Team Frühdienst");
                OeffneInfo(test);
                Assert.DoesNotContain("Teilnehmer hinzufügen...", test.Screen);
                // No row on the page carries swipe actions, since the screen text contains no
                // "actions" at all.
                Assert.DoesNotContain("actions", test.Screen);
                test.Do("tap placeholder_image_large.png");
                // For a member, tapping the image opens the full-screen view with no dialog asking
                // what to do.
                Assert.Null(test.Host.PendingDialog);
                test.WaitFor("ImageVollbildPage");
            }

            // The owner: the last member can't be removed; a new picture from the gallery is
            // uploaded and becomes the chat's image.
            using (var test = AppTestHost.Start())
            {
                // The server's participant list is edited directly while holding the server
                // state's lock, leaving the owner as the only participant.
                lock (Zustand(test).Sperre)
                {
                    ChatVonServer(test).Teilnehmer.RemoveAll(t => t.OpenId != "anna.admin");
                }
                OeffneInfoAlsBesitzer(test, "anna.admin", "anna123");
                // The owner removes her own row; after the yes answer the app finds nobody left
                // and shows the keine_teilnehmer message.
                test.Do("swipe Du \"Anna Admin entfernen\"");
                test.Do("answer " + AppTestHost.Text("ja"));
                Assert.Equal(AppTestHost.Text("keine_teilnehmer"), test.Host.PendingDialog.Message);
                test.Do("answer OK");

                // For the owner the image tap asks first; "Bild ändern" then "Galerie" picks a
                // gallery picture, which is uploaded, so the server's image name starts with
                // "upload-" and that name then shows on screen.
                test.Do("tap placeholder_image_large.png");
                test.Do("answer \"Bild ändern\"");
                test.Do("answer Galerie");
                WarteBis(test, () => ChatVonServer(test).Bild != null);
                test.WaitFor("upload-");
                Assert.StartsWith("upload-", ChatVonServer(test).Bild);
            }
        }

        [Fact]
        public void EntfernterNutzerWirdZurueckgeschicktUndErfaehrtEs()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                test.Do("tap Chats");
                test.WaitFor("Team Frühdienst");
                test.Do("tap \"Team Frühdienst\"");
                // The member waits on the chat's message page, so the removal reaches a chat that
                // is open.
                test.WaitFor("page AppTabbedPage > OneNavigationPage > MessagePhonePage");

                // The owner takes ben out of the group on her own phone.
                using (ClientWebSocket anna = test.Socket("/chat-ws", "anna.admin", "anna123"))
                {
                    // The update names the participants chat 1 keeps, without the member, and goes
                    // out as one text frame.
                    string anfrage = "{\"event\":\"chat.update\",\"data\":{\"chatId\":1,\"participants\":[\"anna.admin\",\"clara.kraft\"]}}";
                    anna.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(anfrage)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                    // Waiting inside the using keeps the owner's socket open until the member's
                    // app shows its dialog.
                    WarteBis(test, () => test.Host.PendingDialog != null);
                }
                Assert.Equal(AppTestHost.Text("kicked_title"), test.Host.PendingDialog.Title);
                // When the dialog appears the app is already back on the chat list page.
                Assert.Contains("page AppTabbedPage > OneNavigationPage > ChatsPhonePage", test.Screen);
                test.Do("answer OK");
                // After OK the wait ends only once chat 1 is gone from local storage.
                WarteBis(test, () => GespeicherterChat(test).chatId == 0);
            }
        }

        [Fact]
        public void VerlassenFragtErstUndMeldetFehler()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                test.Do("tap Chats");
                test.WaitFor("Team Frühdienst");
                OeffneInfo(test);

                // Cancelled: nothing is sent.
                test.Do("tap \"Gruppe verlassen\"");
                // Tapping "Gruppe verlassen" on the page first asks with the chat_verlassen_title
                // dialog; Abbrechen sends nothing.
                Assert.Equal(AppTestHost.Text("chat_verlassen_title"), test.Host.PendingDialog.Title);
                test.Do("answer Abbrechen");
                // Nothing is expected to happen, so a fixed pause gives any request time to reach
                // the server before checking that the member is still listed.
                Thread.Sleep(500);
                Assert.NotNull(ChatVonServer(test).Teilnehmer.FirstOrDefault(t => t.OpenId == "ben.pfleger"));

                // The server no longer has ben in the chat: the error bar, the page and the chat stay.
                lock (Zustand(test).Sperre)
                {
                    // Taking the member out only on the server makes the leave request fail there;
                    // the app must show the server's error text and keep both the page and the
                    // stored chat 1.
                    ChatVonServer(test).Teilnehmer.RemoveAll(t => t.OpenId == "ben.pfleger");
                }
                test.Do("tap \"Gruppe verlassen\"");
                test.Do("answer \"Gruppe verlassen\"");
                WarteBis(test, () => MessageBar.LastMessage == "[MessageBar:Error] Fehler: Sie sind kein Teilnehmer dieses Chats.");
                Assert.Contains("ChatInformationPage", test.Screen);
                Assert.Equal(1, GespeicherterChat(test).chatId);

                // Back in the chat, leaving from the page opened in the chat goes back to the list without the chat.
                lock (Zustand(test).Sperre)
                {
                    // Put back so the last leave succeeds.
                    ChatVonServer(test).Teilnehmer.Add(new Teilnehmer { OpenId = "ben.pfleger" });
                }
                // The third leave starts from the info icon of the message page, not from the
                // list, and must end on the chat list.
                test.Do("tap ic_back.png");
                test.Do("tap \"Team Frühdienst\"");
                test.Do("tap ic_info.png");
                test.WaitFor("label \"Du\"");
                test.Do("tap \"Gruppe verlassen\"");
                test.Do("answer \"Gruppe verlassen\"");
                test.WaitFor("page AppTabbedPage > OneNavigationPage > ChatsPhonePage");
                WarteBis(test, () => GespeicherterChat(test).chatId == 0);
                Assert.DoesNotContain("Team Frühdienst", test.Screen);
            }
        }

        #region Helfer

        /// <summary>Taps the chat's image in the list and waits for its participants.</summary>
        private static void OeffneInfo(AppTestHost test)
        {
            // The second wait is for the own row labelled "Du", so the participants are loaded
            // before the caller looks at them.
            test.Do("tap placeholder_image_large.png");
            test.WaitFor("ChatInformationPage");
            test.WaitFor("label \"Du\"");
        }

        /// <summary>
        /// The owner's features hang on the admin flag of the chat the list hands on. The user list
        /// asked at login (chat.users.get) refreshes the stored participants and keeps their admin
        /// flags and read times, so the owner sees them on the first visit.
        /// </summary>
        private static void OeffneInfoAlsBesitzer(AppTestHost test, string benutzer, string passwort)
        {
            // Subscribed before login so the answer to the user list request cannot be missed; |=
            // keeps the flag true once a GET_USERS message was seen, whatever arrives after it.
            bool benutzerGeholt = false;
            ((IEventAggregator)test.Host.App.Container.Resolve(typeof(IEventAggregator))).GetEvent<WebsocketProcessMessage>()
                .Subscribe(antwort => benutzerGeholt |= antwort.socketevent == SocketEventsEnm.GET_USERS.Name);
            test.Login(benutzer, passwort);
            test.Do("tap Chats");
            test.WaitFor("Team Frühdienst");
            WarteBis(test, () => benutzerGeholt);
            var teilnehmer = GespeicherterChat(test).participants;
            // The logged-in user must be stored as admin, and the stored read times must equal the
            // server's in the same order, as Assert.Equal compares the sequences element by
            // element.
            Assert.True(teilnehmer.Single(p => p.openId == benutzer).admin);
            Assert.Equal(ChatVonServer(test).Teilnehmer.Select(t => t.GelesenAm), teilnehmer.Select(p => p.lastMessageReadAt));
            OeffneInfo(test);
            // Waits for the add row, which only the owner gets.
            test.WaitFor("Teilnehmer hinzufügen...");
        }

        /// <summary>
        /// Polls the condition: after each failed check it asserts the deadline (15 seconds by
        /// default) has not passed, failing with the screen text, then sleeps 100 ms and lets the
        /// host go idle before checking again; a condition already true returns at once.
        /// </summary>
        private static void WarteBis(AppTestHost test, Func<bool> bedingung, int sekunden = 15)
        {
            DateTime ende = DateTime.Now.AddSeconds(sekunden);
            while (!bedingung())
            {
                Assert.True(DateTime.Now < ende, "waited in vain\n" + test.Screen);
                Thread.Sleep(100);
                test.Host.WaitIdle();
            }
        }

        private static ChatDto GespeicherterChat(AppTestHost test)
        {
            // Opens a new local data manager on each call and blocks on reading chat 1 from the
            // app's SQLite store.
            return new SqliteLocalDataManager(DependencyServiceManager.DependencyService.Get<IMitaroLogger>()).getChatById(1).Result;
        }

        private static Zustand Zustand(AppTestHost test)
        {
            // Resolves the server's shared state object from its service provider.
            return (Zustand)test.Server.Services.GetService(typeof(Zustand));
        }

        private static Chat ChatVonServer(AppTestHost test)
        {
            // Chat 1 is the group every test here works on.
            return Zustand(test).ChatZuId(1);
        }

        #endregion
    }
}
