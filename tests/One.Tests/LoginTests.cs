/*
 * Drives the app through an in-process host and a test server to check logging in, logging out,
 * registration and the rules that decide when the app asks for a login again. Each test starts a
 * fresh AppTestHost, acts on the app with text commands through Do and Login, and asserts on the
 * text form of the screen that Screen returns. The helpers reach past the UI: they rewrite the
 * stored account while the app is stopped, poll the stored last-login date, and read the server's
 * per-user websocket count from its Zustand service under that service's lock. Warte polls because
 * connections and storage settle only after the screen has changed.
 */
using System;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using One.Server;
using Plugin.Connectivity;
using Xunit;

namespace One.Tests
{
    /// <summary>Log in, log out, register (jobs 1, 2, 26) and the rules the login rests on.</summary>
    public class LoginTests
    {
        #region Jobs
        /// <summary>
        /// A valid login must show all four tabs, set the current user, open two websockets on the
        /// server and persist the account. The socket count and the stored account are polled,
        /// since both can trail the tab page.
        /// </summary>
        [Fact]
        public void AnmeldenZeigtDieVierTabsVerbindetUndSpeichertDasKonto()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");

                foreach (string tab in new[] { "Dashboard", "News", "Chats", "Optionen" })
                {
                    // The quotes are part of the match, so a longer tab title that contains one of
                    // these words does not count.
                    Assert.Contains("tab \"" + tab + "\"", test.Screen);
                }
                Assert.Equal("ben.pfleger", test.Host.Invoke(() => CurrentUserManager.Instance.CurrentUser.openId));
                Warte(() => Verbindungen(test) == 2);
                WarteAufGespeichertesKonto();
                // A new AccountInformation reads from storage, so this checks the persisted name
                // rather than any object the app holds.
                Assert.Equal("ben.pfleger", new One.Shared.AccountInformation().GetUsername());
            }
        }

        /// <summary>
        /// Logout path: a login, a resume that forces a second login, a restart that logs in by
        /// itself with EINMAL, and then logout through the left button. The test expects the login
        /// page, no open sockets, the frequency reset to IMMER and no automatic login on the next
        /// start.
        /// </summary>
        [Fact]
        public void AbmeldenSchliesstDieVerbindungenUndZeigtDieAnmeldungOhneAutomatischeAnmeldung()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                // Asked to log in again on resume, the app replaces its chat socket and closes the earlier one.
                test.Host.Sleep();
                test.Host.Resume();
                test.Host.WaitIdle();
                test.Login("ben.pfleger", "ben123");
                // The notification socket reconnects with the new session and brings Ben's task again.
                test.WaitFor("Neue Aufgabe");
                WarteAufGespeichertesKonto();
                // Logged in once for all: the next start logs in by itself.
                NeuStartMitKonto(test, "EINMAL", DateTime.Today);
                test.WaitFor("AppTabbedPage");
                Warte(() => Verbindungen(test) == 2);

                test.Do("tap leftButton");
                // The confirmation is answered with the localized text looked up through
                // AppTestHost.Text, so the test follows the app's resources.
                test.Do("answer " + AppTestHost.Text("ausloggen"));

                Assert.Contains("page MainPage", test.Screen);
                Warte(() => Verbindungen(test) == 0);
                // Logout resets the frequency that the restart above had set to EINMAL.
                Assert.Equal("IMMER", test.Host.Invoke(() => Singletons.Instance.Setting.GetLoginPreference().Key));

                // After logout a new start stays on the login page with an empty username, unlike
                // the prefilled username that NurBenutzerEingetragen checks after a lapsed login.
                test.StartApp();
                Assert.Contains("page MainPage", test.Screen);
                Assert.Contains("entry entryBenutzername \"\"", test.Screen);
            }
        }

        /// <summary>
        /// Runs without the test server. Registration opens a web page, cancel leads back, and when
        /// the web view reaches the portal address the page closes and the confirm-email dialog is
        /// pending.
        /// </summary>
        [Fact]
        public void RegistrierenZeigtDieRegistrierungUndAbbrechenFuehrtZurueck()
        {
            using (var test = AppTestHost.Start(withServer: false))
            {
                test.Do("tap registrieren");
                Assert.Contains("RegisterPage", test.Screen);
                Assert.Contains("web \"https://registration-service.example/register\"", test.Screen);

                test.Do("tap abbrechen");
                // StartsWith rather than Contains: the page line must begin with MainPage, so the
                // registration page is no longer on top.
                Assert.StartsWith("page MainPage", test.Screen);

                // The web page ends on the portal: the registration succeeded.
                test.Do("tap registrieren");
                test.Do("set web https://portal.registration-service.example/");
                Assert.StartsWith("page MainPage", test.Screen);
                // With no pending dialog, ?. gives a null title and the assertion fails normally
                // instead of throwing.
                Assert.Equal("E-Mail Adresse bestätigen", test.Host.PendingDialog?.Title);
            }
        }
        #endregion

        #region Regeln
        /// <summary>
        /// Checks login validation in sequence: no password, a wrong password online, offline with
        /// no stored account, and then, after a real login has stored the account, offline logins
        /// that check the password against the stored account.
        /// </summary>
        [Fact]
        public void AnmeldungPrueftPasswortAnmeldedatenUndOhneNetzDasGespeicherteKonto()
        {
            using (var test = AppTestHost.Start())
            {
                try
                {
                    test.Do("type entryBenutzername ben.pfleger");
                    test.Do("tap anmelden");
                    Assert.Contains(AppTestHost.Text("error_passwort"), test.Screen);

                    test.Do("type entryPasswort falsch");
                    test.Do("tap anmelden");
                    Assert.Contains("Verifizierung fehlgeschlagen.", test.Screen);

                    // CrossConnectivity.Current is static and shared, so the finally block
                    // restores it; otherwise later tests would run offline.
                    CrossConnectivity.Current.IsConnected = false;
                    test.Do("tap anmelden");
                    Assert.Contains(AppTestHost.Text("account_nicht_gefunden"), test.Screen);

                    CrossConnectivity.Current.IsConnected = true;
                    test.Login("ben.pfleger", "ben123");
                    WarteAufGespeichertesKonto();

                    // The restart leaves the app on the login page, and only the password is typed
                    // before the offline checks.
                    test.StartApp();
                    CrossConnectivity.Current.IsConnected = false;
                    test.Do("type entryPasswort falsch");
                    test.Do("tap anmelden");
                    Assert.Contains(AppTestHost.Text("passwort_falsch"), test.Screen);

                    test.Do("type entryPasswort ben123");
                    test.Do("tap anmelden");
                    test.WaitFor("AppTabbedPage");
                    Assert.Equal("ben.pfleger", test.Host.Invoke(() => CurrentUserManager.Instance.CurrentUser.openId));
                }
                finally
                {
                    CrossConnectivity.Current.IsConnected = true;
                    // Lets pending app work finish after connectivity returns, before the using
                    // block disposes the host.
                    test.Host.WaitIdle();
                }
            }
        }

        /// <summary>
        /// Trace of the start rules: TAEGLICH with today's last login logs in; TAEGLICH with
        /// yesterday's shows the login page with only the username; EINMAL with yesterday's still
        /// logs in; IMMER shows the login page even with today's date.
        /// </summary>
        [Fact]
        public void AnmeldehaeufigkeitEntscheidetBeimStartUeberDieAutomatischeAnmeldung()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                WarteAufGespeichertesKonto();

                NeuStartMitKonto(test, "TAEGLICH", DateTime.Today);
                test.WaitFor("AppTabbedPage");

                NeuStartMitKonto(test, "TAEGLICH", DateTime.Today.AddDays(-1));
                NurBenutzerEingetragen(test);

                NeuStartMitKonto(test, "EINMAL", DateTime.Today.AddDays(-1));
                test.WaitFor("AppTabbedPage");

                NeuStartMitKonto(test, "IMMER", DateTime.Today);
                NurBenutzerEingetragen(test);
            }
        }

        /// <summary>
        /// From the chats page, a resume leads to the login page, and logging in returns to the
        /// chats page rather than the dashboard. _skipLogin, and then the EINMAL frequency, each
        /// let a resume keep the chats page without a login.
        /// </summary>
        [Fact]
        public void NachDemSchlafenFragtDieAnmeldungWieOnResumeEntscheidetUndFuehrtZurueck()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                test.Do("tap Chats");

                test.Host.Sleep();
                test.Host.Resume();
                test.Host.WaitIdle();
                Assert.StartsWith("page MainPage", test.Screen);

                test.Login("ben.pfleger", "ben123");
                test.WaitFor("ChatsPhonePage");

                // Camera, gallery and the like set _skipLogin: one resume within five minutes goes without login.
                App._skipLogin = true;
                test.Host.Sleep();
                test.Host.Resume();
                test.Host.WaitIdle();
                Assert.Contains("ChatsPhonePage", test.Screen);

                // The preference is set through the app's own Setting object, so this resume stays
                // on the chats page because of EINMAL.
                test.Host.Invoke(() => Singletons.Instance.Setting.SetLoginPreference(LoginFrequencyEnm.EINMAL));
                test.Host.Sleep();
                test.Host.Resume();
                test.Host.WaitIdle();
                Assert.Contains("ChatsPhonePage", test.Screen);
            }
        }
        #endregion

        #region Hilfen
        /// <summary>The phone is off while the stored account gets its login frequency and last login; then the app starts.</summary>
        static void NeuStartMitKonto(AppTestHost test, string haeufigkeit, DateTime letzteAnmeldung)
        {
            // The app is stopped first so that nothing runs while the stored values change. Wait()
            // blocks until the preference is written, before StartApp reads it.
            test.AppBeenden();
            var konto = new One.Shared.AccountInformation();
            konto.StoreLoginPreference(haeufigkeit).Wait();
            konto.SetLastLoginDate(letzteAnmeldung);
            test.StartApp();
        }

        /// <summary>
        /// The state after a start that did not log in by itself although an account is stored:
        /// login page, username prefilled, password empty.
        /// </summary>
        static void NurBenutzerEingetragen(AppTestHost test)
        {
            Assert.StartsWith("page MainPage", test.Screen);
            Assert.Contains("entry entryBenutzername \"ben.pfleger\"", test.Screen);
            Assert.Contains("entry entryPasswort \"\"", test.Screen);
        }

        /// <summary>The login ends with the account stored and today's date as the last login.</summary>
        static void WarteAufGespeichertesKonto()
        {
            // Polls until the stored last-login date is today. An InvalidOperationException while
            // reading counts as "not stored yet", so the wait goes on instead of failing the test.
            Warte(() =>
            {
                try
                {
                    return new One.Shared.AccountInformation().GetLastLoginDate() == DateTime.Today;
                }
                catch (InvalidOperationException)
                {
                    return false;
                }
            });
        }

        /// <summary>The user's open websockets, as the server counts them.</summary>
        static int Verbindungen(AppTestHost test)
        {
            // GetRequiredService throws if Zustand is not registered. The count is read under
            // Sperre, the lock these tests take for all server state.
            Zustand zustand = test.Server.Services.GetRequiredService<Zustand>();
            lock (zustand.Sperre)
            {
                // A user without an entry counts as zero, which is what the logout test waits for.
                return zustand.Verbindungszahl.TryGetValue("ben.pfleger", out int zahl) ? zahl : 0;
            }
        }

        /// <summary>
        /// Checks the condition, then sleeps 100 ms between checks until the deadline, 15 s by
        /// default. A condition that is already true returns at once; one still false after the
        /// deadline fails the test with "Zeit abgelaufen".
        /// </summary>
        static void Warte(Func<bool> bedingung, int sekunden = 15)
        {
            DateTime ende = DateTime.Now.AddSeconds(sekunden);
            while (!bedingung())
            {
                Assert.True(DateTime.Now < ende, "Zeit abgelaufen");
                Thread.Sleep(100);
            }
        }
        #endregion
    }
}
