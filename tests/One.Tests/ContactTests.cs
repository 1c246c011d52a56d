/*
 * Tests the contacts list, the own and other users' profiles, and invitations, from login onwards.
 * The device fakes reached through CrossMessaging, CrossMedia, CrossPermissions and
 * Xamarin.Essentials' Email are static, so the constructor and Dispose put them back to one fixed
 * state around each test. Tests navigate with text commands, answer dialogs through Answer, which
 * waits for a text and presses a button, and check what the fakes recorded, what Konsole captured
 * from the console, and the users and invitations held in the server's state.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using One.Server;
using Plugin.Media;
using Plugin.Messaging;
using Plugin.Permissions;
using Plugin.Permissions.Abstractions;
using Xunit;

namespace One.Tests
{
    /// <summary>Contacts, profiles and invitations (jobs 20, 21, 22) from the program's start.</summary>
    public class ContactTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so the reset runs before every test and again
        /// in Dispose after it.
        /// </summary>
        public ContactTests()
        {
            GeraetZuruecksetzen();
        }

        public void Dispose()
        {
            GeraetZuruecksetzen();
        }

        /// <summary>The phone's mail app, dialer, camera and permissions are process-wide: every test starts with all of them there.</summary>
        static void GeraetZuruecksetzen()
        {
            CrossMessaging.Current.EmailMessenger.CanSendEmail = true;
            CrossMessaging.Current.PhoneDialer.CanMakePhoneCall = true;
            // Cleared so a test can tell that no call was made, as after cancelling the number
            // choice.
            CrossMessaging.Current.PhoneDialer.LastNumber = null;
            CrossMedia.Current.UserCancels = false;
            CrossMedia.Current.IsCameraAvailable = true;
            CrossMedia.Current.NextImagePath = null;
            // Clearing the table removes any permission status a test set, such as a denial.
            CrossPermissions.Current.Statuses.Clear();
            Xamarin.Essentials.Email.LastMessage = null;
        }

        /// <summary>
        /// GetRequiredService throws if the server has no state registered.
        /// </summary>
        static Zustand Zustand(AppTestHost test) => test.Server.Services.GetRequiredService<Zustand>();

        /// <summary>
        /// Single fails when the id is absent or present twice.
        /// </summary>
        static Benutzer Benutzer(AppTestHost test, string openId) => Zustand(test).Benutzer.Single(b => b.OpenId == openId);

        /// <summary>Waits for the dialog that shows the text and presses its button.</summary>
        static void Answer(AppTestHost test, string text, string button)
        {
            // Waits for the dialog's text first; if the host finds no such button the assertion
            // fails with the button and the screen.
            test.WaitFor(text);
            Assert.True(test.Host.Answer(button), button + "\n" + test.Screen);
            test.Host.WaitIdle();
        }

        static void KontakteOeffnen(AppTestHost test)
        {
            test.Do("tap ic_search.png");
            test.WaitFor("AllgemeineKontaktePage");
            // Waits for a text from the loaded contact list, not only for the page.
            test.WaitFor("Pflegedienstleitung");
        }

        static void MenuePunkt(AppTestHost test, string key)
        {
            // The menu opens as a dialog whose entry shows the key's text, so that text is both
            // waited for and pressed.
            test.Do("tap leftButton");
            Answer(test, AppTestHost.Text(key), AppTestHost.Text(key));
        }

        /// <summary>What the toolkit's mail composer printed while the action ran.</summary>
        static string Konsole(System.Action action)
        {
            // Swaps Console.Out for a StringWriter while the action runs; finally restores the old
            // writer even when the action throws, and the captured text is returned.
            TextWriter vorher = Console.Out;
            var ausgabe = new StringWriter();
            Console.SetOut(ausgabe);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(vorher);
            }
            return ausgabe.ToString();
        }

        #region Job 20: Kontakte

        [Fact]
        public void KontakteSuchenUndProfilImChatsTabOeffnen()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                KontakteOeffnen(test);
                // Each contact shows its name with its role on the next line.
                Assert.Contains("label \"Clara Kraft\"\n    label \"Pflegehelferin\"", test.Screen);

                // The list filters while typing, with no enter: part of a surname keeps the
                // matching contact and drops the others.
                test.Do("type searchBar Kra");
                Assert.Contains("Clara Kraft", test.Screen);
                Assert.DoesNotContain("Anna Admin", test.Screen);

                test.Do("tap Clara Kraft");
                test.WaitFor("UserInformationPage \"Clara Kraft\"");
                // The profile opens inside the Chats tab.
                Assert.Contains("tab \"Chats\" selected", test.Screen);
            }
        }

        [Fact]
        public void KontakteFolgenDemStatusUndDieSucheLaesstDenAngemeldetenAus()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("clara.kraft", "clara123");
                KontakteOeffnen(test);
                // The status dot is red until the server reports the other user's connection;
                // Verbunden on the notification socket turns it green in the list.
                Assert.Contains("image \"red.png\"\n    label \"Anna Admin\"", test.Screen);

                // Anna's phone connects: the server tells the others that she is online.
                test.Server.Services.GetRequiredService<NotificationSocket>().Verbunden("anna.admin");
                test.WaitFor("image \"green.png\"\n    label \"Anna Admin\"");

                test.Do("type searchBar Clara");
                // Searching the logged-in user's own name finds nothing, and an empty search lists
                // the others but still not the own row.
                Assert.Contains(AppTestHost.Text("no_results"), test.Screen);
                Assert.DoesNotContain("label \"Clara Kraft\"", test.Screen);

                test.Do("type searchBar ");
                Assert.DoesNotContain(AppTestHost.Text("no_results"), test.Screen);
                Assert.Contains("Anna Admin", test.Screen);
                Assert.DoesNotContain("label \"Clara Kraft\"", test.Screen);
            }
        }

        [Fact]
        public void KontaktMailAnrufUndChatNehmenDieRichtigeAdresseOderMeldenDasFehlen()
        {
            using (var test = AppTestHost.Start())
            {
                // This user's mail is removed on the server before login, so the app has a contact
                // without an address.
                Benutzer david = Benutzer(test, "david.hauswirtschaft");
                david.Mail = null;
                test.Login("ben.pfleger", "ben123");
                KontakteOeffnen(test);

                // The mail composer prints "[Mail] an:" and the address to the console, which
                // Konsole captures.
                string mail = Konsole(() => test.Do("swipe \"Clara Kraft\" E-Mail"));
                Assert.Contains("[Mail] an: clara.kraft@sonnenschein-pflege.example", mail);
                test.Do("swipe \"David Hauswirt\" E-Mail");
                Answer(test, "Keine Email-Adresse vorhanden", "OK");

                // The mobile number first, else the landline.
                test.Do("swipe \"Anna Admin\" Anruf");
                Assert.Equal("0170 4711010", CrossMessaging.Current.PhoneDialer.LastNumber);
                test.Do("swipe \"David Hauswirt\" Anruf");
                Assert.Equal("0221 4711-40", CrossMessaging.Current.PhoneDialer.LastNumber);

                // With both fakes switched off, mail and call each end in a message dialog
                // instead.
                CrossMessaging.Current.EmailMessenger.CanSendEmail = false;
                CrossMessaging.Current.PhoneDialer.CanMakePhoneCall = false;
                test.Do("swipe \"Clara Kraft\" E-Mail");
                Answer(test, "Ihr Gerät unterstützt keinen Email Versand", "OK");
                test.Do("swipe \"Clara Kraft\" Anruf");
                Answer(test, "Ihr Gerät unterstützt keine Anrufe", "OK");

                // The chat swipe opens the 1:1 message page with that contact.
                test.Do("swipe \"Clara Kraft\" Chat");
                test.WaitFor("MessagePhonePage \"Clara Kraft\"");
            }
        }

        #endregion

        #region Job 21: Profil

        [Fact]
        public void EigenesProfilbildWirdHochgeladenUndGespeichert()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                MenuePunkt(test, "mein_profil_anzeigen");
                test.WaitFor("UserInformationPage \"Ben Pfleger\"");
                // Waiting for the station row makes sure the profile data has loaded.
                test.WaitFor("label \"Station\"\n    label \"Ambulant Nord\"");

                test.Do("tap ic_add_circle_white.png");
                // Choosing the camera in the source dialog takes the fake's picture; after the
                // saved dialog the server's image name starts with "upload-".
                Answer(test, AppTestHost.Text("dateiquelle"), AppTestHost.Text("kamera"));
                Answer(test, "Die Benutzerdaten wurden gespeichert.", "OK");

                Assert.StartsWith("upload-", Benutzer(test, "ben.pfleger").Bild);
            }
        }

        [Fact]
        public void EigenesBildOhneAuswahlKameraOderRechtBleibt()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                // Only admins may invite.
                test.Do("tap leftButton");
                // The menu lacks the invite entry for this user and stays open, so the profile
                // entry is picked from it.
                Assert.DoesNotContain(AppTestHost.Text("benutzer_einladen"), test.Screen);
                Answer(test, AppTestHost.Text("mein_profil_anzeigen"), AppTestHost.Text("mein_profil_anzeigen"));
                test.WaitFor("UserInformationPage \"Ben Pfleger\"");
                test.WaitFor("Ambulant Nord");
                // Kept so the end can check that none of the three failed attempts changed the
                // image.
                string bild = Benutzer(test, "ben.pfleger").Bild;

                CrossMedia.Current.UserCancels = true;
                test.Do("tap ic_add_circle_white.png");
                Answer(test, AppTestHost.Text("dateiquelle"), AppTestHost.Text("gallerie"));
                // A cancelled pick ends silently, with no dialog left open.
                Assert.Null(test.Host.PendingDialog);

                CrossMedia.Current.IsCameraAvailable = false;
                test.Do("tap ic_add_circle_white.png");
                Answer(test, AppTestHost.Text("dateiquelle"), AppTestHost.Text("kamera"));
                // Without a camera the no_camera message is shown.
                Answer(test, AppTestHost.Text("no_camera"), "OK");

                // Cancelling is switched off again so the denied photo permission is what stops
                // the gallery pick.
                CrossMedia.Current.UserCancels = false;
                CrossPermissions.Current.Statuses[Permission.Photos] = PermissionStatus.Denied;
                test.Do("tap ic_add_circle_white.png");
                Answer(test, AppTestHost.Text("dateiquelle"), AppTestHost.Text("gallerie"));
                Answer(test, "Berechtigung benötigt", "OK");

                Assert.Equal(bild, Benutzer(test, "ben.pfleger").Bild);
            }
        }

        [Fact]
        public void FremdesProfilZeigtBildGrossWaehltNummerUndSchreibtMail()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                KontakteOeffnen(test);
                test.Do("tap Anna Admin");
                test.WaitFor("label \"Dienstzeiten\"");
                // Another user's profile has no button for changing the picture.
                Assert.DoesNotContain("ic_add_circle_white.png", test.Screen);

                test.Do("tap mail.png");
                // The mail icon opens a mail through Xamarin.Essentials with the contact's address
                // as the only recipient.
                Assert.Equal(new[] { "anna.admin@sonnenschein-pflege.example" }, Xamarin.Essentials.Email.LastMessage.To);

                // Both numbers: the user picks one; cancelling calls no one.
                test.Do("tap phone.png");
                Answer(test, AppTestHost.Text("title_phonecall"), AppTestHost.Text("abbrechen"));
                // LastNumber was cleared in the reset, so null shows that no number was dialled.
                Assert.Null(CrossMessaging.Current.PhoneDialer.LastNumber);
                test.Do("tap phone.png");
                // The choice's button is the number itself, and that number goes to the dialer.
                Answer(test, AppTestHost.Text("title_phonecall"), "0221 4711-10");
                Assert.Equal("0221 4711-10", CrossMessaging.Current.PhoneDialer.LastNumber);

                // The profile image is tapped by its file path in the app data's documents folder;
                // the full-screen page shows the file with the "voll_" prefix.
                test.Do("tap " + Path.Combine(test.AppData, "documents", "benutzer-101.png"));
                test.WaitFor("ImageVollbildPage");
                Assert.Contains("voll_benutzer-101.png", test.Screen);
            }
        }

        #endregion

        #region Job 22: Einladen

        static void EinladenOeffnen(AppTestHost test)
        {
            // The contacts file is written before login so the invite page reads it as the phone's
            // contacts: one with an address and one without, listed as name <address>.
            File.WriteAllText(Path.Combine(test.AppData, "contacts.json"),
                "[{\"Contact_DisplayName\":\"Erika Muster\",\"Contact_EmailId\":\"erika@example.org\"},{\"Contact_DisplayName\":\"Otto Ohnemail\"}]");
            test.Login("anna.admin", "anna123");
            MenuePunkt(test, "benutzer_einladen");
            test.WaitFor("Erika Muster <erika@example.org>");
        }

        [Fact]
        public void AdminLaedtAdressenUndGeraeteKontakteEin()
        {
            using (var test = AppTestHost.Start())
            {
                EinladenOeffnen(test);
                test.Do("type E-Mail-Adressen neu@example.org");
                test.Do("tap Erika Muster <erika@example.org>");
                test.Do("tap invite_contact.png");
                Answer(test, AppTestHost.Text("einladungen_gesendet_message"), "OK");

                // The server records exactly these two, the typed address first, then the selected
                // contact's.
                Assert.Equal(new[] { "neu@example.org", "erika@example.org" }, Zustand(test).Einladungen);
            }
        }

        [Fact]
        public void EinladungPrueftAdressenUndMeldetDenFehlerDesServers()
        {
            using (var test = AppTestHost.Start())
            {
                EinladenOeffnen(test);

                // A contact without an address is left out: nothing is selected.
                test.Do("tap Otto Ohnemail");
                // Tapping the contact without an address selects nothing, so sending is refused
                // with keine_kontakte_ausgewaehlt.
                test.Do("tap invite_contact.png");
                Answer(test, AppTestHost.Text("keine_kontakte_ausgewaehlt"), "OK");

                // One bad address stops the whole sending.
                test.Do("type E-Mail-Adressen neu@example.org, kaputt");
                test.Do("tap invite_contact.png");
                // The field takes a comma-separated list; one invalid entry refuses the whole
                // input and the server gets no invitation.
                Answer(test, AppTestHost.Text("email_invalid"), "OK");
                Assert.Empty(Zustand(test).Einladungen);

                test.Do("type E-Mail-Adressen clara.kraft@sonnenschein-pflege.example");
                test.Do("tap invite_contact.png");
                // The server refuses the address of an existing member; the app shows
                // einladung_fehler, a colon and the server's text, and no invitation is stored.
                Answer(test, AppTestHost.Text("einladung_fehler") + ": clara.kraft@sonnenschein-pflege.example ist bereits Mitglied", "OK");
                Assert.Empty(Zustand(test).Einladungen);
            }
        }

        #endregion
    }
}
