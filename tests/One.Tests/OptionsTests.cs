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
using Xunit;

namespace One.Tests
{
    /// <summary>The options, presence and organisation changes, and push notifications.</summary>
    public class OptionsTests
    {
        [Fact]
        public void OptionenWirkenBisZumNaechstenStart()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("anna.admin", "anna123");
                test.Do("tap Optionen");

                // Never ask again: the next start logs in by itself.
                test.Do("tap " + AppTestHost.Text("login_repeat_never"));
                test.Do("tap widgetShortnameCheckBox");
                test.Do("tap Dashboard");
                test.WaitFor("label \"Aufgaben\"");

                test.Do("tap Optionen");
                test.Do("tap \"" + AppTestHost.Text("send_logdata") + "\"");
                Assert.True(File.Exists(Xamarin.Essentials.Email.LastMessage.Attachments.Single().FullPath));

                test.StartApp();
                test.WaitFor("AppTabbedPage");
                test.Do("tap Dashboard");
                test.WaitFor("label \"Aufgaben\"");
            }
        }

        [Fact]
        public void DatenbankLoeschenNurNachJa()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                test.Do("tap Chats");
                test.WaitFor("Team Frühdienst");
                test.Do("tap Optionen");

                test.Do("tap \"" + AppTestHost.Text("delete_db") + "\"");
                test.Do("answer " + AppTestHost.Text("nein"));
                Assert.Single(new SqliteDbHelper().getAllChats().Result);

                test.Do("tap \"" + AppTestHost.Text("delete_db") + "\"");
                test.Do("answer " + AppTestHost.Text("ja"));
                test.Do("answer OK");
                // The chat list reloads from the server.
                test.Do("tap Chats");
                test.WaitFor("Team Frühdienst");
            }
        }

        [Fact]
        public void AnwesenheitUndOrganisationswechsel()
        {
            using (var test = AppTestHost.Start())
            {
                test.Login("ben.pfleger", "ben123");
                // The notification websocket is there once it has brought Ben's task.
                test.WaitFor("Neue Aufgabe");
                // Clara's app is online when the contacts load; when it closes, her dot turns red.
                const string clara = "benutzer-103.png\"\n    image ";
                using (ClientWebSocket socket = test.Socket("/notification-ws", "clara.kraft", "clara123"))
                {
                    test.Do("tap ic_search.png");
                    test.WaitFor(clara + "\"green.png\"");
                    socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
                }
                test.WaitFor(clara + "\"red.png\"");

                // Users who join or leave the organisation come and go in the list of the new chat.
                test.Do("back");
                test.Do("tap Chats");
                test.Do("tap ic_add.png");
                test.WaitFor("Clara Kraft");
                var portal = test.Server.Services.GetRequiredService<NotificationSocket>();
                portal.NutzerAufnehmen(new Benutzer { UserId = "105", OpenId = "emil.neu", Benutzername = "emil.neu", Vorname = "Emil", Nachname = "Neu", Mail = "emil.neu@sonnenschein.example" });
                test.WaitFor("Emil Neu");
                portal.NutzerWechselt("clara.kraft", "Pflegedienst Mond");
                for (int i = 0; i < 100 && test.Screen.Contains("Clara Kraft"); i++)
                {
                    Thread.Sleep(100);
                }
                Assert.DoesNotContain("Clara Kraft", test.Screen);

                // Moved to another organisation: the message bar, the database gone, and the login again.
                portal.NutzerWechselt("ben.pfleger", "Pflegedienst Mond");
                test.WaitFor("page MainPage");
                Assert.Contains(MessageContentEnm.INTRANET_CHANGED.Message, Mitaro3Toolkit.MessageBar.LastMessage);

                // He logs in again, and his contacts are those of his new organisation.
                test.Login("ben.pfleger", "ben123");
                test.Do("tap ic_search.png");
                test.WaitFor("Clara Kraft");
                Assert.DoesNotContain("Anna Admin", test.Screen);
            }
        }

        [Fact]
        public void PushTokenUndGetippteNachricht()
        {
            using (var test = AppTestHost.Start())
            {
                // Started from a tapped push notification of chat 1 on a new phone, then again with the chat stored.
                test.Host.Invoke(() => PushNotificationManager.Instance.PushNotificationChatId = 1);
                test.Login("ben.pfleger", "ben123");
                string token = File.ReadAllText(Path.Combine(test.AppData, "push-token"));
                var zustand = test.Server.Services.GetRequiredService<Zustand>();
                lock (zustand.Sperre)
                {
                    Assert.Equal("ben.pfleger", (string)zustand.Geraete[token]["openId"]);
                }
                PushChatAusgewaehlt(test);

                test.StartApp();
                test.Host.Invoke(() => PushNotificationManager.Instance.PushNotificationChatId = 1);
                test.Login("ben.pfleger", "ben123");
                PushChatAusgewaehlt(test);
            }
        }

        /// <summary>The chat list shown holds the pushed chat selected, its unread count cleared.</summary>
        static void PushChatAusgewaehlt(AppTestHost test)
        {
            test.Do("tap Chats");
            test.WaitFor("Team Frühdienst");
            var vm = test.Host.Invoke(() => test.Host.ShownPages().OfType<Views.ChatsPhonePage>().Single().BindingContext as ViewModels.ChatsPhonePageViewModel);
            Assert.True(test.Host.Invoke(() => vm.SelectedChatListItem == vm.Chats.Single(c => c.chatId == 1) && vm.SelectedChatListItem.countNewMessages == 0));
        }
    }
}
