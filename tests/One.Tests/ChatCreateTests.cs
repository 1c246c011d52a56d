using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using One.Server;
using Plugin.Connectivity;
using Plugin.Media;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xamarin.Forms;
using Xunit;

namespace One.Tests
{
    /// <summary>
    /// Jobs 11 to 13: a 1:1 chat, a group and a handover book (Übergabebuch) started from the chat
    /// list, the contacts and a profile, and the checks the wizards make before they ask the server.
    /// </summary>
    public class ChatCreateTests
    {
        #region Jobs

        [Fact]
        public void EinzelchatAusDerKontaktauswahl()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                // The signed-in user is left out of the contacts offered, so Ben must not appear
                // while Anna does.
                OeffneKontaktauswahl(test);
                test.WaitFor("Anna Admin");
                Assert.DoesNotContain("Ben Pfleger", test.Screen);

                // Pull to refresh asks the server anew: a user added there since the login shows up.
                lock (Zustand(test).Sperre)
                {
                    // Server state is changed under Sperre, the same lock Chats takes to read it.
                    // The user is added after the login, so only a fresh request can bring it to
                    // the screen.
                    Zustand(test).Benutzer.Add(new Benutzer { UserId = "105", OpenId = "emil.neu", Benutzername = "emil.neu", Passwort = "x", Vorname = "Emil", Nachname = "Neu", Position = "Praktikant", Organisation = Zustand(test).Organisation });
                }
                // The refresh is raised on the host's UI thread. The filter picks the first list
                // view on the top page that already has items bound, which is the contact list.
                test.Host.Invoke(() => ((IListViewController)Finde<ListView>(test, l => l.ItemsSource != null)).SendRefreshing());
                test.WaitFor("Emil Neu");

                test.Do("tap Anna Admin");
                test.WaitFor("MessagePhonePage \"Anna Admin\"");
                // Assert.Single fails if tapping the contact created no chat or a second one for
                // the same pair.
                Assert.Single(Chats(test), c => !c.Gruppe && c.Paar.Contains("ben.pfleger") && c.Paar.Contains("anna.admin"));

                // The chat is stored: the chat list shows it.
                test.Do("tap ic_back.png");
                // Going back shows the chat list, which lists the new chat under its partner's
                // name.
                test.WaitFor("label \"Anna Admin\"");
                // The host records any error the app raised during the run, and a passing test
                // needs none.
                Assert.Empty(test.Host.Errors);
            }
        }

        [Fact]
        public void EinzelchatAusKontaktenUndProfil()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                test.Do("tap ic_search.png");
                test.WaitFor("AllgemeineKontaktePage");
                test.WaitFor("Clara Kraft");
                // The swipe opens the row's context action named Chat.
                test.Do("swipe \"Clara Kraft\" Chat");
                test.WaitFor("MessagePhonePage \"Clara Kraft\"");
                Assert.Single(Chats(test), c => !c.Gruppe && c.Paar.Contains("clara.kraft"));

                // Without a stored chat the profile's chat icon creates one.
                test.Do("tap Dashboard");
                test.Do("tap David Hauswirt");
                test.WaitFor("UserInformationPage \"David Hauswirt\"");
                test.Do("tap chat.png");
                test.WaitFor("MessagePhonePage \"David Hauswirt\"");
                // The display name David Hauswirt belongs to the OpenId david.hauswirtschaft, so
                // both spellings are used as they stand.
                Assert.Single(Chats(test), c => !c.Gruppe && c.Paar.Contains("david.hauswirtschaft"));

                // With one it opens the stored chat, and needs no server for that.
                test.Do("tap Dashboard");
                test.Do("tap Clara Kraft");
                test.WaitFor("UserInformationPage \"Clara Kraft\"");
                // Connectivity is off here, so the page can only open from the chat already stored
                // for Clara.
                OhneVerbindung(test, () =>
                {
                    test.Do("tap chat.png");
                    test.WaitFor("MessagePhonePage \"Clara Kraft\"");
                });
                Assert.Empty(test.Host.Errors);
            }
        }

        [Fact]
        public void GruppeMitBildUndErsterNachricht()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                OeffneKontaktauswahl(test);
                test.WaitFor("Neue Gruppe");
                test.Do("tap Neue Gruppe");
                test.WaitFor("GroupAllgemeinCarouselPage");
                test.WaitFor("Clara Kraft");
                test.Do("tap Anna Admin");
                test.Do("tap Clara Kraft");
                // After two taps the counter reads 2 followed by the resource text for
                // participant.
                Assert.Contains("2 " + AppTestHost.Text("participant"), test.Screen);
                // A search left in place hides Anna; she stays a member all the same.
                test.Do("tap ic_search.png");
                test.Do("type \"" + AppTestHost.Text("teilnehmer_suchen") + "\" Clara");
                test.Do("tap " + AppTestHost.Text("abbrechen"));
                test.Do("tap Weiter");

                // Tapping the placeholder image opens a choice, and the camera answer puts a photo
                // file under Pictures/One in the app data. The screen then shows that path.
                test.Do("tap " + Path.Combine(test.AppData, "documents", "benutzer-102.png"));
                test.Do("answer " + AppTestHost.Text("kamera"));
                string foto = Path.Combine(test.AppData, "Pictures", "One");
                test.WaitFor(foto);
                test.Do("type " + Quote(AppTestHost.Text("gruppenname")) + " Spätdienst");
                test.Do("type " + Quote(AppTestHost.Text("ersteMessage")) + " Hallo zusammen");
                test.Do("tap Speichern");
                test.WaitFor("MessagePhonePage \"Spätdienst\"");

                Chat chat = Assert.Single(Chats(test), c => c.Name == "Spätdienst");
                // The OpenIds are sorted so the check does not depend on the order the server
                // keeps them in. The creator Ben is counted as a member.
                Assert.Equal(new[] { "anna.admin", "ben.pfleger", "clara.kraft" }, chat.Teilnehmer.Select(t => t.OpenId).OrderBy(o => o));
                // A plain group carries no event time; only the handover book sets one.
                Assert.Null(chat.Ereigniszeitpunkt);
                // The photo the camera handed over is what the server got.
                Assert.NotNull(chat.Bild);
                // Single also asserts that the camera wrote exactly one file there.
                string datei = Directory.GetFiles(foto).Single();
                Assert.Equal(File.ReadAllBytes(datei), Zustand(test).Medien.Holen(chat.Bild).Inhalt);
                test.WaitFor("Hallo zusammen");
                Assert.Empty(test.Host.Errors);
            }
        }

        [Fact]
        public void UebergabebuchMitPatientUndEreigniszeitpunkt()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("anna.admin", "anna123");
                OeffneKontaktauswahl(test);
                test.WaitFor("Neues Übergabebuch");
                test.Do("tap Neues Übergabebuch");
                test.WaitFor("Erna Schneider");
                test.Do("tap Erna Schneider");
                test.Do("tap Weiter");
                test.WaitFor("Ben Pfleger");
                // Only the Mitarbeiter are offered.
                Assert.DoesNotContain("David Hauswirt", test.Screen);
                test.Do("tap Ben Pfleger");
                test.Do("tap Weiter");
                test.WaitFor("entry \"Erna Schneider\"");

                // For example, if today is the 10th, yesterday is the 9th. It is typed as
                // yyyy-MM-dd and expected on screen as 09.MM.yyyy 14:30.
                DateTime gestern = DateTime.Today.AddDays(-1);
                test.Do("tap " + AppTestHost.Text("ereigniszeitpunkt"));
                test.Do("set date " + gestern.ToString("yyyy-MM-dd"));
                test.Do("set time 14:30");
                test.Do("tap Speichern");
                test.WaitFor("MessagePhonePage \"Erna Schneider\"");
                test.WaitFor("Ereigniszeitpunkt: " + gestern.ToString("dd.MM.yyyy") + " 14:30");

                Chat chat = Assert.Single(Chats(test), c => c.Name == "Erna Schneider");
                // The chosen patient Erna Schneider is expected to be stored as patient id 5001.
                Assert.Equal(5001, chat.PatientId);
                // Local midnight yesterday plus 14.5 hours gives 14:30 local time. DateTimeOffset
                // takes the machine's local offset, so the stored value is milliseconds since the
                // Unix epoch for that local moment.
                Assert.Equal(new DateTimeOffset(gestern.AddHours(14.5)).ToUnixTimeMilliseconds(), chat.Ereigniszeitpunkt);
                Assert.Equal(new[] { "anna.admin", "ben.pfleger" }, chat.Teilnehmer.Select(t => t.OpenId).OrderBy(o => o));
                Assert.Empty(test.Host.Errors);
            }
        }

        #endregion

        #region Checks

        [Fact]
        public void GruppeWirdOhneTeilnehmerNameOderVerbindungNichtAngelegt()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                // The count before the attempts is compared at the end to prove that no check let
                // a chat through.
                int vorher = Chats(test).Length;
                OeffneKontaktauswahl(test);
                test.WaitFor("Neue Gruppe");
                test.Do("tap Neue Gruppe");
                test.WaitFor("Clara Kraft");
                // Going on with nobody chosen leads the save to the keine_teilnehmer warning.
                test.Do("tap Weiter");
                test.Do("type " + Quote(AppTestHost.Text("gruppenname")) + " Leer");
                test.Do("tap Speichern");
                Warnung(test, AppTestHost.Text("keine_teilnehmer"));

                // Back to the participants (the "Teilnehmer" segment), one chosen, the name emptied.
                test.Do("tap lblTeilnehmer");
                test.Do("tap Anna Admin");
                test.Do("tap Weiter");
                // Typing an empty quoted string clears the name field.
                test.Do("type " + Quote(AppTestHost.Text("gruppenname")) + " \"\"");
                test.Do("tap Speichern");
                Warnung(test, AppTestHost.Text("gruppenname_fehlt"));

                // The group image: no camera, then no right to the gallery.
                string bild = Path.Combine(test.AppData, "documents", "benutzer-102.png");
                // The finally block restores the camera and clears every permission override, so
                // later tests start from the defaults even if an assertion fails.
                try
                {
                    CrossMedia.Current.IsCameraAvailable = false;
                    CrossPermissions.Current.Statuses[Permission.Photos] = PermissionStatus.Denied;
                    test.Do("tap " + bild);
                    test.Do("answer " + AppTestHost.Text("kamera"));
                    Warnung(test, AppTestHost.Text("no_camera"));
                    test.Do("tap " + bild);
                    test.Do("answer " + AppTestHost.Text("gallerie"));
                    test.WaitFor("alert \"Berechtigung benötigt\"");
                    test.Do("answer OK");
                }
                finally
                {
                    CrossMedia.Current.IsCameraAvailable = true;
                    CrossPermissions.Current.Statuses.Clear();
                }
                // Neither failed path replaced the placeholder, so the image still shows its
                // original file.
                Assert.Contains("image \"" + bild + "\"", test.Screen);

                test.Do("type " + Quote(AppTestHost.Text("gruppenname")) + " Offline");
                // Without a connection, saving stops at a warning before any request reaches the
                // server.
                OhneVerbindung(test, () =>
                {
                    test.Do("tap Speichern");
                    Warnung(test, AppTestHost.Text("keine_internetverbindung"));
                });
                Assert.Equal(vorher, Chats(test).Length);
                Assert.Empty(test.Host.Errors);
            }
        }

        [Fact]
        public void UebergabebuchPrueftDiensteUndPatientUndZeitpunkt()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("anna.admin", "anna123");
                int vorher = Chats(test).Length;
                lock (Zustand(test).Sperre)
                {
                    // With both services marked down, opening the wizard shows the Careplan
                    // warning and then the database warning. The wizard still goes on to the
                    // patient list.
                    Zustand(test).Dienste.Careplan = false;
                    Zustand(test).Dienste.Datenbank = false;
                }
                OeffneKontaktauswahl(test);
                test.WaitFor("Neues Übergabebuch");
                test.Do("tap Neues Übergabebuch");
                Warnung(test, AppTestHost.Text("careplanserver_nicht_erreichbar"));
                Warnung(test, AppTestHost.Text("datenbankserver_nicht_erreichbar"));

                // No patient chosen.
                test.WaitFor("Erna Schneider");
                test.Do("tap Weiter");
                test.WaitFor("Ben Pfleger");
                test.Do("tap Ben Pfleger");
                test.Do("tap Weiter");
                test.Do("type " + Quote(AppTestHost.Text("gruppenname")) + " Ohne");
                test.Do("tap Speichern");
                Warnung(test, AppTestHost.Text("kein_patient"));

                // Back to the patients; a future event is refused even with its box unticked.
                test.Do("tap lblTeilnehmer");
                // lblTeilnehmer returns to the participant segment, and lblPatienten goes one
                // further back, to the patients.
                test.Do("tap lblPatienten");
                test.Do("tap Erna Schneider");
                test.Do("tap Weiter");
                // Two taps on Weiter pass the patients and the kept participant choice to reach
                // the details.
                test.Do("tap Weiter");
                test.WaitFor("entry \"Erna Schneider\"");
                // The first tap ticks the event box and the second unticks it. The date set
                // between them is tomorrow, which is still refused.
                test.Do("tap " + AppTestHost.Text("ereigniszeitpunkt"));
                test.Do("set date " + DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"));
                test.Do("tap " + AppTestHost.Text("ereigniszeitpunkt"));
                test.Do("tap Speichern");
                Warnung(test, AppTestHost.Text("ereigniszeitpunkt_in_zukunft"));

                Assert.Equal(vorher, Chats(test).Length);
                Assert.Empty(test.Host.Errors);
            }
        }

        #endregion

        #region Hilfen

        static void OeffneKontaktauswahl(AppTestHost test)
        {
            test.Do("tap Chats");
            test.Do("tap ic_add.png");
            // Both taps need the tabbed page that follows a login.
            test.WaitFor("ChatsCreatePage");
        }

        static Zustand Zustand(AppTestHost test)
        {
            return test.Server.Services.GetRequiredService<Zustand>();
        }

        static Chat[] Chats(AppTestHost test)
        {
            lock (Zustand(test).Sperre)
            {
                // ToArray copies the list inside the lock, so callers get a snapshot while server
                // threads may still add chats.
                return Zustand(test).Chats.ToArray();
            }
        }

        /// <summary>Runs the steps offline, then goes back online.</summary>
        static void OhneVerbindung(AppTestHost test, System.Action schritte)
        {
            try
            {
                CrossConnectivity.Current.IsConnected = false;
                schritte();
            }
            finally
            {
                // The finally block brings the connection back even when a step fails. The wait
                // then lets the app finish handling the change before the next command.
                CrossConnectivity.Current.IsConnected = true;
            }
            test.Host.WaitIdle();
        }

        /// <summary>Waits for the alert with that text and presses its OK.</summary>
        static void Warnung(AppTestHost test, string text)
        {
            // This waits for any alert. The exact text is then compared with the pending dialog's
            // message, which is null, and so fails the check, when no dialog is pending.
            test.WaitFor("alert ");
            Assert.Equal(text, test.Host.PendingDialog?.Message);
            test.Do("answer OK");
        }

        /// <summary>The first element of that kind on the page on top.</summary>
        static T Finde<T>(AppTestHost test, Func<T, bool> passt) where T : Element
        {
            // The last shown page is the one on top. The walk is depth-first with each parent
            // before its children, so the first match is the earliest in tree order.
            T gefunden = Elemente(test.Host.ShownPages().Last()).OfType<T>().FirstOrDefault(passt);
            Assert.NotNull(gefunden);
            return gefunden;
        }

        static System.Collections.Generic.IEnumerable<Element> Elemente(Element element)
        {
            yield return element;
            // The walk descends through logical children only, not through visual-only elements.
            foreach (Element kind in ((IElementController)element).LogicalChildren)
            {
                foreach (Element e in Elemente(kind))
                {
                    yield return e;
                }
            }
        }

        static string Quote(string text)
        {
            // The text is wrapped in double quotes, the form the type command takes for field
            // names made of several words.
            return "\"" + text + "\"";
        }

        #endregion
    }
}
