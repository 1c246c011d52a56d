// Stand-in for the chat websocket server (/chat-ws): answers each request event of the app's
// WebsocketRequestFactory with the event and data shape its WebsocketManager reads, stores what is
// sent, and delivers messages and chat changes to the other participants' sockets.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace One.Server
{
    /// <summary>
    /// Serves the chat websocket for every connected user. Annehmen registers a connection and
    /// reads its frames one after another. Verarbeiten turns each frame into a handler call, and
    /// all handlers run inside one lock on _zustand.Sperre. Handlers answer the asking connection
    /// through Antworten, or push to all sockets of chosen users through AnBenutzer. The connection
    /// list, chats and messages are shared by all sockets and are only read or changed under that
    /// lock.
    /// </summary>
    public class ChatSocket
    {
        #region Felder
        /// <summary>
        /// Holds users, klients, chats and messages, and its Sperre is the single lock for all of
        /// them and for _verbindungen.
        /// </summary>
        private readonly Zustand _zustand;
        /// <summary>
        /// Told when a user's chat socket opens or closes, and given the notifications for
        /// participants who do not have the chat open.
        /// </summary>
        private readonly NotificationSocket _notificationSocket;
        private readonly ILogger<ChatSocket> _logger;
        /// <summary>
        /// Every open chat connection; one user may have several, one per device or app instance,
        /// each with its own OpenId, Basis and OffenerChat.
        /// </summary>
        private readonly List<Verbindung> _verbindungen = new List<Verbindung>();
        #endregion

        public ChatSocket(Zustand zustand, NotificationSocket notificationSocket, ILogger<ChatSocket> logger)
        {
            _zustand = zustand;
            _notificationSocket = notificationSocket;
            _logger = logger;
        }

        /// <summary>
        /// Takes the handshake (session token in the iPlanetDirectoryPro cookie) and handles every
        /// text frame as {"event","data"} until the app closes the socket.
        /// </summary>
        public async Task Annehmen(HttpContext context)
        {
            // A null result ends the request here, before anything is registered, so the finally
            // block below never runs for it.
            Verbindung verbindung = await Verbindung.OeffnenAsync(context, _zustand);
            if (verbindung == null)
            {
                return;
            }

            // Added under the lock, because the handlers and BenutzerGeaendert enumerate this list
            // while holding the same lock.
            lock (_zustand.Sperre)
            {
                _verbindungen.Add(verbindung);
            }
            // Called only after the connection is in the list, so anything the notification side
            // triggers already finds this socket.
            _notificationSocket.Verbunden(verbindung.OpenId);
            try
            {
                string text;
                // Frames of one connection are handled strictly in order: the next one is read
                // only after Verarbeiten returns. A null text ends the loop.
                while ((text = await verbindung.EmpfangenAsync()) != null)
                {
                    Verarbeiten(verbindung, text);
                }
            }
            finally
            {
                // Runs also when receiving throws, so a dead socket leaves the list and later
                // broadcasts skip it.
                lock (_zustand.Sperre)
                {
                    _verbindungen.Remove(verbindung);
                }
                _notificationSocket.Getrennt(verbindung.OpenId);
                // The socket is ended only after it has left the list, so no handler on another
                // connection can still send to it.
                await verbindung.BeendenAsync();
            }
        }

        /// <summary>
        /// Parses one frame and dispatches it by its event name. Every failure is caught and
        /// logged, so a bad request never ends the connection's receive loop.
        /// </summary>
        private void Verarbeiten(Verbindung v, string text)
        {
            JObject anfrage;
            try
            {
                // A frame that is not a JSON object is logged and dropped; the socket stays open.
                anfrage = JObject.Parse(text);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("chat-ws: kein JSON von {OpenId}: {Fehler}", v.OpenId, ex.Message);
                return;
            }
            // A missing event gives null here, and a null event falls through to the default case.
            string ereignis = (string)anfrage["event"];
            JToken daten = anfrage["data"];
            try
            {
                lock (_zustand.Sperre)
                {
                    // The requesting user is looked up once per frame inside the lock; every
                    // handler below acts as this user.
                    Benutzer ich = _zustand.BenutzerZuOpenId(v.OpenId);
                    switch (ereignis)
                    {
                        case "chat.user.has.uebergabebuch":
                            Antworten(v, ereignis, new JObject { ["hasUebergabebuch"] = ich.Uebergabebuch });
                            break;
                        case "chat.users.get":
                            // Colleagues come as user JSON built with this connection's Basis, so
                            // the media URLs carry the host the app connected to.
                            Antworten(v, ereignis, new JArray(_zustand.Kollegen(ich).Select(b => _zustand.UserJson(b, v.Basis))));
                            break;
                        case "chat.mitarbeiter.get":
                            // Same list as chat.users.get, filtered to users with the Mitarbeiter
                            // flag.
                            Antworten(v, ereignis, new JArray(_zustand.Kollegen(ich).Where(b => b.Mitarbeiter).Select(b => _zustand.UserJson(b, v.Basis))));
                            break;
                        case "chat.klients.get":
                            KlientenSenden(v, ereignis, daten);
                            break;
                        case "chat.klient.get":
                            KlientSenden(v, ereignis, daten);
                            break;
                        case "chat.tourenansicht.get":
                            Antworten(v, ereignis, _zustand.TourenJson(ich, v.Basis));
                            break;
                        case "chat.chats.get":
                            // Each chat is rendered from this user's point of view, for example
                            // with his own unread count.
                            Antworten(v, ereignis, new JArray(_zustand.ChatsVon(ich.OpenId).Select(c => _zustand.ChatJson(c, ich.OpenId, v.Basis))));
                            break;
                        case "chat.chats.get.del":
                            EntfernteChatsSenden(v, ich, ereignis);
                            break;
                        case "chat.chats.get.period":
                            ChatsZeitraumSenden(v, ich, ereignis, daten);
                            break;
                        case "chat.get":
                            ChatSenden(v, ich, ereignis, daten);
                            break;
                        case "chat.messages.get":
                            NachrichtenSenden(v, ich, ereignis, daten);
                            break;
                        case "chat.messages.get.period":
                            NachrichtenZeitraumSenden(v, ich, ereignis, daten);
                            break;
                        case "chat.messages.read":
                            Gelesen(ich, daten);
                            break;
                        case "chat.message.out":
                            // Data that is not a JSON object becomes null. Zahl then finds no
                            // chatId, so no chat is found and the request is only logged.
                            NachrichtEmpfangen(ich, daten as JObject);
                            break;
                        case "chat.message.out.list":
                            // Each element is handled as its own chat.message.out, in list order,
                            // so the tmpId check also applies to every element. Data that is not
                            // an array sends nothing.
                            if (daten is JArray liste)
                            {
                                foreach (JToken eintrag in liste)
                                {
                                    NachrichtEmpfangen(ich, eintrag as JObject);
                                }
                            }
                            break;
                        case "chat.chats.create":
                            ChatAnlegen(v, ich, daten as JObject);
                            break;
                        case "chat.update":
                            ChatAendern(v, ich, daten as JObject);
                            break;
                        case "chat.users.add":
                            TeilnehmerHinzufuegen(v, ich, ereignis, daten as JObject);
                            break;
                        case "chat.users.del":
                            TeilnehmerEntfernen(ich, ereignis, daten as JObject);
                            break;
                        case "chat.messages.del":
                            VerlaufLoeschen(ich, ereignis, daten);
                            break;
                        default:
                            // chat.message.out.list with an empty list arrives with no event at all.
                            _logger.LogInformation("chat-ws: Ereignis {Ereignis} nicht bearbeitet", ereignis);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // State changed before the exception stays changed; the lock statement releases
                // Sperre on the way out.
                _logger.LogWarning(ex, "chat-ws: Fehler bei {Ereignis} von {OpenId}", ereignis, v.OpenId);
            }
        }

        #region Senden
        /// <summary>
        /// Replies only to the asking connection, wrapped as {"event","data"} by
        /// NotificationSocket.Umschlag under the same event name.
        /// </summary>
        private static void Antworten(Verbindung v, string ereignis, JToken daten)
        {
            v.Senden(NotificationSocket.Umschlag(ereignis, daten));
        }

        /// <summary>Sends to every chat socket of a user, each with its own host in media URLs.</summary>
        private void AnBenutzer(string openId, Func<Verbindung, string> text)
        {
            // Copies the matching connections first, then builds the text once per connection so
            // each gets its own Basis. Every caller already holds Sperre.
            foreach (Verbindung v in _verbindungen.Where(v => v.OpenId == openId).ToList())
            {
                v.Senden(text(v));
            }
        }

        private void ChatAnBenutzer(string ereignis, Chat chat, string openId)
        {
            // The chat JSON is built for openId, the receiver, not for the user who caused the
            // change.
            AnBenutzer(openId, v => NotificationSocket.Umschlag(ereignis, _zustand.ChatJson(chat, openId, v.Basis)));
        }

        /// <summary>Pushes a changed profile as chat.users.update to everyone connected (the app renames 1:1 chats from it).</summary>
        public void BenutzerGeaendert(Benutzer b)
        {
            // Public and called from outside Verarbeiten, so it takes the lock itself.
            lock (_zustand.Sperre)
            {
                foreach (Verbindung v in _verbindungen)
                {
                    // Each socket gets a one-element array built with that socket's own Basis.
                    v.Senden(NotificationSocket.Umschlag("chat.users.update", new JArray(_zustand.UserJson(b, v.Basis))));
                }
            }
        }

        /// <summary>
        /// Only closes the sockets. Entries leave _verbindungen in Annehmen's finally block once
        /// their receive loops end.
        /// </summary>
        public void AlleSchliessen()
        {
            lock (_zustand.Sperre)
            {
                foreach (Verbindung v in _verbindungen)
                {
                    v.Schliessen(WebSocketCloseStatus.EndpointUnavailable, "Server wird beendet");
                }
            }
        }
        #endregion

        #region Lesen
        /// <summary>
        /// Reads a whole number from a JSON object field. It gives null for missing data, a missing
        /// field or a JSON null. If direct conversion fails, it parses the text as a decimal. For
        /// example, a limit of 100000000000000000000 is parsed as a decimal and clamped to
        /// long.MaxValue.
        /// </summary>
        private static long? Zahl(JToken daten, string name)
        {
            JToken wert = (daten as JObject)?[name];
            if (wert == null || wert.Type == JTokenType.Null)
            {
                return null;
            }
            try
            {
                return wert.Value<long>();
            }
            catch (Exception)
            {
                // limit may be 9223372036854775807 or a string; anything unreadable counts as missing
                decimal d;
                if (decimal.TryParse(wert.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                {
                    return d > long.MaxValue ? long.MaxValue : (long)d;
                }
                return null;
            }
        }

        /// <summary>
        /// Gives null for a missing field or a JSON null; any other token, numbers included, comes
        /// back as its text form.
        /// </summary>
        private static string Text(JToken daten, string name)
        {
            JToken wert = (daten as JObject)?[name];
            return wert == null || wert.Type == JTokenType.Null ? null : wert.ToString();
        }

        /// <summary>The chat, if the user takes part in it.</summary>
        private Chat EigenerChat(Benutzer ich, JToken daten)
        {
            // A missing chatId, an unknown chat and a chat the user is not part of all give null.
            // Callers cannot tell these cases apart.
            long? chatId = Zahl(daten, "chatId");
            Chat chat = chatId == null ? null : _zustand.ChatZuId(chatId.Value);
            return Zustand.TeilnehmerVon(chat, ich.OpenId) != null ? chat : null;
        }
        #endregion

        #region Klienten
        private void KlientenSenden(Verbindung v, string ereignis, JToken daten)
        {
            // Sorted by surname, then first name, so offset and limit page through a stable order.
            IEnumerable<Klient> klienten = _zustand.Klienten.OrderBy(k => k.Nachname).ThenBy(k => k.Vorname);
            long? offset = Zahl(daten, "offset");
            long? limit = Zahl(daten, "limit");
            if (offset != null)
            {
                // Offset and limit are clamped to 0..int.MaxValue before Skip and Take. For
                // example, offset -5 skips nothing, and a limit clamped to long.MaxValue by Zahl
                // becomes int.MaxValue, which takes everything.
                klienten = klienten.Skip((int)Math.Min(int.MaxValue, Math.Max(0, offset.Value)));
            }
            if (limit != null)
            {
                klienten = klienten.Take((int)Math.Min(int.MaxValue, Math.Max(0, limit.Value)));
            }
            Antworten(v, ereignis, new JArray(klienten.Select(k => _zustand.KlientJson(k, v.Basis))));
        }

        private void KlientSenden(Verbindung v, string ereignis, JToken daten)
        {
            long? id = Zahl(daten, "klientId");
            // The klient is searched among all klients, with no paging.
            Klient klient = _zustand.Klienten.FirstOrDefault(k => k.Id == id);
            if (klient == null)
            {
                // The app ignores a reply without data, so an unknown klient gets none.
                _logger.LogInformation("chat-ws: Klient {Id} unbekannt", id);
                return;
            }
            Antworten(v, ereignis, _zustand.KlientJson(klient, v.Basis));
        }
        #endregion

        #region Chats lesen
        /// <summary>
        /// The chats this user left or was removed from. The request comes each time the chat
        /// list shows, so the user has no chat open any more.
        /// </summary>
        private void EntfernteChatsSenden(Verbindung v, Benutzer ich, string ereignis)
        {
            // With OffenerChat cleared, Zustellen again sends notifications to this user for this
            // chat.
            v.OffenerChat = null;
            HashSet<long> ids;
            var liste = new JArray();
            // Ids are sent in ascending order. A chat that no longer exists is skipped, and so is
            // a chat the user has rejoined, which TeilnehmerVon finds again.
            if (_zustand.EntfernteChats.TryGetValue(ich.OpenId, out ids))
            {
                foreach (long id in ids.OrderBy(i => i))
                {
                    Chat chat = _zustand.ChatZuId(id);
                    if (chat != null && Zustand.TeilnehmerVon(chat, ich.OpenId) == null)
                    {
                        liste.Add(_zustand.ChatJson(chat, ich.OpenId, v.Basis));
                    }
                }
            }
            Antworten(v, ereignis, liste);
        }

        /// <summary>The user's chats changed since fromTimestamp.</summary>
        private void ChatsZeitraumSenden(Verbindung v, Benutzer ich, string ereignis, JToken daten)
        {
            // A missing fromTimestamp means 0, so every chat of the user is returned.
            long von = Zahl(daten, "fromTimestamp") ?? 0;
            long bis = Zahl(daten, "toTimestamp") ?? 0;
            if (bis <= 0)
            {
                // A missing, zero or negative toTimestamp becomes 600000 (10 * 60000) past
                // Zustand.Jetzt(). It is only echoed back.
                bis = Zustand.Jetzt() + 10 * 60000L;
            }
            // Only the lower bound filters; chats come newest change first.
            var chats = _zustand.ChatsVon(ich.OpenId).Where(c => c.GeaendertAm >= von).OrderByDescending(c => c.GeaendertAm);
            Antworten(v, ereignis, new JObject
            {
                ["chats"] = new JArray(chats.Select(c => _zustand.ChatJson(c, ich.OpenId, v.Basis))),
                ["fromTimestamp"] = von,
                ["toTimestamp"] = bis,
            });
        }

        /// <summary>
        /// For a foreign or unknown chat nothing is sent back, only logged.
        /// </summary>
        private void ChatSenden(Verbindung v, Benutzer ich, string ereignis, JToken daten)
        {
            Chat chat = EigenerChat(ich, daten);
            if (chat == null)
            {
                _logger.LogInformation("chat-ws: chat.get fuer fremden oder unbekannten Chat von {OpenId}", ich.OpenId);
                return;
            }
            Antworten(v, ereignis, _zustand.ChatJson(chat, ich.OpenId, v.Basis));
        }
        #endregion

        #region Nachrichten lesen
        /// <summary>
        /// One page of messages, oldest first. offset counts from the newest message: offset 0
        /// with limit 20 gives the 20 newest. Asking for messages means the chat is open.
        /// </summary>
        private void NachrichtenSenden(Verbindung v, Benutzer ich, string ereignis, JToken daten)
        {
            Chat chat = EigenerChat(ich, daten);
            if (chat == null)
            {
                // Here an unknown or foreign chat still gets an answer: an empty array.
                Antworten(v, ereignis, new JArray());
                return;
            }
            // Marks the chat as open on this connection, so Zustellen sends no notification to
            // this user for it.
            v.OffenerChat = chat.ChatId;
            List<Nachricht> sichtbar = _zustand.SichtbareNachrichten(chat, ich.OpenId);
            long offset = Math.Max(0, Zahl(daten, "offset") ?? 0);
            long limit = Math.Max(0, Zahl(daten, "limit") ?? sichtbar.Count);
            // Worked example with 50 visible messages: offset 0 and limit 20 give ende 50 and
            // anfang 30, so messages 30..49 are sent. Offset 40 and limit 20 give ende 10 and
            // anfang 0, the ten oldest. Offset 60 gives ende 0, an empty page. A missing limit
            // takes everything up to ende.
            int ende = (int)Math.Max(0, sichtbar.Count - Math.Min(offset, sichtbar.Count));
            int anfang = (int)Math.Max(0, ende - Math.Min(limit, ende));
            Antworten(v, ereignis, new JArray(sichtbar.GetRange(anfang, ende - anfang).Select(n => _zustand.MessageJson(n, v.Basis))));
        }

        private void NachrichtenZeitraumSenden(Verbindung v, Benutzer ich, string ereignis, JToken daten)
        {
            Chat chat = EigenerChat(ich, daten);
            long von = Zahl(daten, "fromTimestamp") ?? 0;
            // Unlike chat.chats.get.period, an explicit toTimestamp of 0 stays 0; only a missing
            // one becomes Jetzt() + 600000. Either way it is only echoed.
            long bis = Zahl(daten, "toTimestamp") ?? Zustand.Jetzt() + 10 * 60000L;
            var liste = new JArray();
            if (chat != null)
            {
                // Filtered by fromTimestamp only, kept in the order SichtbareNachrichten returns.
                foreach (Nachricht n in _zustand.SichtbareNachrichten(chat, ich.OpenId).Where(n => n.Zeit >= von))
                {
                    liste.Add(_zustand.MessageJson(n, v.Basis));
                }
            }
            // Always answered, even for a foreign chat, which gets an empty messages array.
            Antworten(v, ereignis, new JObject { ["messages"] = liste, ["fromTimestamp"] = von, ["toTimestamp"] = bis });
        }

        /// <summary>
        /// Marks the chat read for this user; every participant gets the chat again, so the others
        /// see the new read time and the reader the cleared unread count (the app asks chat.get
        /// before it sends the read).
        /// </summary>
        private void Gelesen(Benutzer ich, JToken daten)
        {
            Chat chat = EigenerChat(ich, daten);
            if (chat == null)
            {
                return;
            }
            Teilnehmer t = Zustand.TeilnehmerVon(chat, ich.OpenId);
            // A chat already read with nothing unread changes nothing and pushes nothing, so
            // repeated reads cause no broadcast storm.
            if (t.GelesenAm != null && t.Ungelesen == 0)
            {
                return;
            }
            t.GelesenAm = Zustand.Jetzt();
            t.Ungelesen = 0;
            // The chat's change time moves to the read time, so chat.chats.get.period reports it
            // again.
            chat.GeaendertAm = t.GelesenAm.Value;
            foreach (Teilnehmer jeder in chat.Teilnehmer)
            {
                // Every participant, the reader included, gets chat.get on all of their sockets,
                // each built from their own view.
                ChatAnBenutzer("chat.get", chat, jeder.OpenId);
            }
        }
        #endregion

        #region Nachrichten schreiben
        /// <summary>
        /// Stores a message (text or image) and delivers it as chat.message.in: to the sender with
        /// its tmpId, to the other participants without. A participant who does not have the chat
        /// open also gets a notification. A message sent again with the same tmpId (offline queue)
        /// is not stored twice, only confirmed again.
        /// </summary>
        private void NachrichtEmpfangen(Benutzer ich, JObject daten)
        {
            Chat chat = EigenerChat(ich, daten);
            if (chat == null)
            {
                _logger.LogInformation("chat-ws: Nachricht von {OpenId} fuer fremden oder unbekannten Chat", ich.OpenId);
                return;
            }
            string tmpId = Text(daten, "tmpId");
            // The tmpId is matched among all messages of this sender, across every chat. A missing
            // or empty tmpId never counts as a repeat.
            Nachricht vorhanden = string.IsNullOrEmpty(tmpId) ? null : _zustand.Nachrichten.FirstOrDefault(n => n.Von == ich.OpenId && n.TmpId == tmpId);
            if (vorhanden != null)
            {
                // The stored message is sent again to the sender's sockets only: nothing new is
                // stored, and nobody else is told or notified.
                AnBenutzer(ich.OpenId, v => NotificationSocket.Umschlag("chat.message.in", _zustand.MessageJson(vorhanden, v.Basis)));
                return;
            }

            // A missing type counts as text, and a missing message as empty text.
            string typ = Text(daten, "type") ?? "text";
            string inhalt = Text(daten, "message") ?? "";
            // A file (sent by the other clients; the app only receives them) names its upload in src.
            string bild = _zustand.MedienName(Text(daten, typ == "file" ? "src" : "image"));
            if ((typ == "image" || typ == "file") && bild == null)
            {
                // The upload failed on the phone; what is left is the typed text, if any.
                typ = "text";
            }
            // An empty text, including an image or file message without a stored upload and
            // without text, is dropped without any reply.
            if (typ == "text" && string.IsNullOrWhiteSpace(inhalt))
            {
                return;
            }
            Nachricht n = _zustand.NachrichtAnlegen(chat, ich.OpenId, typ, inhalt, bild, tmpId, Text(daten, "angelegtDurch"), Zustand.Jetzt());
            Zustellen(chat, n, true);
        }

        private void Zustellen(Chat chat, Nachricht n, bool benachrichtigen)
        {
            // Iterates over a copy of the participants. The absender flag goes into MessageJson,
            // so the sender's copy differs from the others' copies.
            foreach (Teilnehmer t in chat.Teilnehmer.ToList())
            {
                bool absender = t.OpenId == n.Von;
                AnBenutzer(t.OpenId, v => NotificationSocket.Umschlag("chat.message.in", _zustand.MessageJson(n, v.Basis, absender)));
                // A notification goes out only when none of the participant's connections has this
                // chat open; a user with no connection at all always gets one.
                if (benachrichtigen && !absender && !_verbindungen.Any(v => v.OpenId == t.OpenId && v.OffenerChat == chat.ChatId))
                {
                    _notificationSocket.Zustellen(ChatBenachrichtigung(chat, n, t.OpenId));
                }
            }
        }

        /// <summary>
        /// For a group, the heading is the chat name and the text is "Sender: short text". For a
        /// 1:1 chat, the heading is the sender's name. SummaryKey is the chat id, which groups
        /// notifications per chat.
        /// </summary>
        private Benachrichtigung ChatBenachrichtigung(Chat chat, Nachricht n, string empfaenger)
        {
            Benutzer absender = _zustand.BenutzerZuOpenId(n.Von);
            var bn = new Benachrichtigung
            {
                Id = Guid.NewGuid().ToString("N"),
                Empfaenger = empfaenger,
                Kopf = chat.Gruppe ? chat.Name : absender?.VollerName,
                Text = chat.Gruppe ? absender?.VollerName + ": " + Zustand.Kurztext(n) : Zustand.Kurztext(n),
                SummaryKey = chat.ChatId.ToString(CultureInfo.InvariantCulture),
                Datum = n.Zeit,
                Typ = "chat",
                Kategorie = "chat",
            };
            // A single action that opens the chat, carrying its chatId and the sender's picture.
            bn.Aktionen.Add(new Aktion
            {
                Titel = "Chat öffnen",
                Tooltip = "Chat öffnen",
                Service = "openChat",
                Daten = new JObject { ["chatId"] = chat.ChatId },
                Bild = absender?.Bild,
            });
            return bn;
        }
        #endregion

        #region Chats ändern
        /// <summary>
        /// Creates a 1:1 chat (no name, two participants; an existing one of the pair is reused)
        /// or a group / Übergabebuch chat (with name; a patient needs the Übergabebuch right). The
        /// creator gets chat.chats.create, the others chat.chats.create.observes.
        /// </summary>
        private void ChatAnlegen(Verbindung v, Benutzer ich, JObject daten)
        {
            var teilnehmer = new List<string>();
            // Entries may be objects with openId or plain openId strings. Unknown users and
            // duplicates are dropped. For example, creator c sending ["a","a","x"] with x unknown
            // gives [a, c], which makes a 1:1 chat.
            foreach (JToken t in (daten?["participants"] as JArray) ?? new JArray())
            {
                string openId = t.Type == JTokenType.Object ? (string)t["openId"] : (string)t;
                if (_zustand.BenutzerZuOpenId(openId) != null && !teilnehmer.Contains(openId))
                {
                    teilnehmer.Add(openId);
                }
            }
            if (!teilnehmer.Contains(ich.OpenId))
            {
                teilnehmer.Add(ich.OpenId);
            }
            string name = Text(daten, "name");
            // Whether a chat is a group depends only on the name, not on how many participants
            // there are.
            bool gruppe = !string.IsNullOrWhiteSpace(name);
            long patientId = Zahl(daten, "patientId") ?? 0;
            long jetzt = Zustand.Jetzt();

            if (!gruppe)
            {
                if (teilnehmer.Count != 2)
                {
                    _logger.LogInformation("chat-ws: Einzelchat von {OpenId} ohne genau einen Partner", ich.OpenId);
                    return;
                }
                // An existing 1:1 chat of the same two users is answered to the requester only;
                // nothing new is created and nobody else is told.
                Chat bestehend = _zustand.Chats.FirstOrDefault(c => !c.Gruppe && c.Teilnehmer.Count == 2 && c.Teilnehmer.All(t => teilnehmer.Contains(t.OpenId)));
                if (bestehend != null)
                {
                    Antworten(v, "chat.chats.create", _zustand.ChatJson(bestehend, ich.OpenId, v.Basis));
                    return;
                }
            }
            else
            {
                if (teilnehmer.Count < 2)
                {
                    _logger.LogInformation("chat-ws: Gruppe von {OpenId} ohne weitere Teilnehmer", ich.OpenId);
                    return;
                }
                // A nonzero patientId needs the Übergabebuch right and an existing klient with
                // that id.
                if (patientId != 0 && (!ich.Uebergabebuch || _zustand.Klienten.All(k => k.Id != patientId)))
                {
                    _logger.LogWarning("chat-ws: Übergabebuch von {OpenId} abgelehnt (Recht oder Klient {Klient})", ich.OpenId, patientId);
                    return;
                }
            }

            // Name, image, patient and ereigniszeitpunkt are kept only for groups; a 1:1 chat gets
            // null or 0.
            var chat = new Chat
            {
                ChatId = _zustand.NeueChatId(),
                Name = gruppe ? name.Trim() : null,
                Bild = gruppe ? _zustand.MedienName(Text(daten, "image")) : null,
                Ersteller = ich.OpenId,
                ErstelltAm = jetzt,
                Gruppe = gruppe,
                PatientId = gruppe ? patientId : 0,
                Ereigniszeitpunkt = gruppe ? Zahl(daten, "ereigniszeitpunkt") : null,
                AngelegtDurch = Text(daten, "angelegtDurch"),
                GeaendertAm = jetzt,
            };
            foreach (string openId in teilnehmer)
            {
                // Everyone starts with GelesenAm at creation time. In a group, only the creator is
                // admin.
                chat.Teilnehmer.Add(new Teilnehmer { OpenId = openId, Admin = gruppe && openId == ich.OpenId, GelesenAm = jetzt });
            }
            if (!gruppe)
            {
                // Paar keeps the original two openIds of a 1:1 chat.
                chat.Paar.AddRange(teilnehmer);
            }
            _zustand.Chats.Add(chat);

            Nachricht erste = null;
            string ersteNachricht = Text(daten, "firstMessage");
            if (!string.IsNullOrWhiteSpace(ersteNachricht))
            {
                // The first message is stored with the chat's creation time. It is not sent as
                // chat.message.in; the others learn of it by the notification below.
                erste = _zustand.NachrichtAnlegen(chat, ich.OpenId, "text", ersteNachricht, null, null, chat.AngelegtDurch, jetzt);
            }

            Antworten(v, "chat.chats.create", _zustand.ChatJson(chat, ich.OpenId, v.Basis));
            // The creator's other connections get the new chat as observes, rendered for the
            // creator.
            foreach (Verbindung andere in _verbindungen.Where(x => x.OpenId == ich.OpenId && x != v).ToList())
            {
                andere.Senden(NotificationSocket.Umschlag("chat.chats.create.observes", _zustand.ChatJson(chat, ich.OpenId, andere.Basis)));
            }
            foreach (string openId in teilnehmer.Where(o => o != ich.OpenId))
            {
                // Every other participant gets the chat on all sockets. If there is a first
                // message, each also gets a notification, whether or not they have a chat open.
                ChatAnBenutzer("chat.chats.create.observes", chat, openId);
                if (erste != null)
                {
                    _notificationSocket.Zustellen(ChatBenachrichtigung(chat, erste, openId));
                }
            }
        }

        /// <summary>
        /// Sets name, image and the participants to keep of a group (a 1:1 chat keeps its pair).
        /// Everyone before and after the change gets chat.update with the chat as they see it, so a
        /// removed user finds himself missing and drops the chat.
        /// </summary>
        private void ChatAendern(Verbindung v, Benutzer ich, JObject daten)
        {
            // A foreign or unknown chat gets an error reply on the asking connection only.
            Chat chat = EigenerChat(ich, daten);
            if (chat == null)
            {
                Antworten(v, "chat.update", new JObject { ["error"] = true, ["message"] = "Sie sind kein Teilnehmer dieses Chats.", ["chatDto"] = null, ["displayMessage"] = true });
                return;
            }
            // Taken before any change, so users removed below still receive the final chat.update.
            var vorher = chat.Teilnehmer.Select(t => t.OpenId).ToList();
            if (chat.Gruppe)
            {
                string name = Text(daten, "name");
                if (!string.IsNullOrWhiteSpace(name))
                {
                    chat.Name = name.Trim();
                }
                string bild = Text(daten, "image");
                // An empty or missing image keeps the current one; a missing or blank name keeps
                // the current name.
                if (!string.IsNullOrEmpty(bild))
                {
                    chat.Bild = _zustand.MedienName(bild);
                }
                // When participants is present it replaces the member list; when it is absent,
                // members stay as they are.
                if (daten["participants"] is JArray liste)
                {
                    var behalten = new List<string>();
                    foreach (JToken t in liste)
                    {
                        string openId = t.Type == JTokenType.Object ? (string)t["openId"] : (string)t;
                        // Rows such as the app's "Alle" entry carry no known openId and are skipped.
                        if (_zustand.BenutzerZuOpenId(openId) != null && !behalten.Contains(openId))
                        {
                            behalten.Add(openId);
                        }
                    }
                    // A list with no known openId is refused, and the chat stays unchanged apart
                    // from the name and image set above.
                    if (behalten.Count == 0)
                    {
                        Antworten(v, "chat.update", new JObject { ["error"] = true, ["message"] = "Ein Chat braucht mindestens einen Teilnehmer.", ["chatDto"] = null, ["displayMessage"] = true });
                        return;
                    }
                    TeilnehmerSetzen(chat, behalten);
                }
            }
            // The change time moves even for a 1:1 chat, where none of the fields above are
            // applied.
            chat.GeaendertAm = Zustand.Jetzt();
            ChatUpdateVerteilen(chat, vorher, "Der Chat wurde aktualisiert.");
        }

        /// <summary>
        /// Removed users are recorded through ChatEntfernt. Newcomers start with every message
        /// visible to them as unread and no read time. A group left without an admin makes its
        /// first remaining participant admin. For example, admin a leaving [a, b, c] makes b admin.
        /// </summary>
        private void TeilnehmerSetzen(Chat chat, List<string> behalten)
        {
            foreach (Teilnehmer weg in chat.Teilnehmer.Where(t => !behalten.Contains(t.OpenId)).ToList())
            {
                chat.Teilnehmer.Remove(weg);
                _zustand.ChatEntfernt(weg.OpenId, chat.ChatId);
            }
            foreach (string neu in behalten.Where(o => Zustand.TeilnehmerVon(chat, o) == null))
            {
                chat.Teilnehmer.Add(new Teilnehmer { OpenId = neu, Ungelesen = _zustand.SichtbareNachrichten(chat, neu).Count });
                _zustand.ChatWiederAufgenommen(neu, chat.ChatId);
            }
            if (chat.Gruppe && chat.Teilnehmer.Count > 0 && !chat.Teilnehmer.Any(t => t.Admin))
            {
                chat.Teilnehmer[0].Admin = true;
            }
        }

        private void ChatUpdateVerteilen(Chat chat, IEnumerable<string> vorher, string meldung)
        {
            // Union removes duplicates, so a user who was there before and after gets one update
            // per socket, each from that user's own view.
            foreach (string openId in vorher.Union(chat.Teilnehmer.Select(t => t.OpenId)).ToList())
            {
                AnBenutzer(openId, x => NotificationSocket.Umschlag("chat.update", new JObject
                {
                    ["error"] = false,
                    ["message"] = meldung,
                    ["chatDto"] = _zustand.ChatJson(chat, openId, x.Basis),
                    ["displayMessage"] = true,
                }));
            }
        }

        private void TeilnehmerHinzufuegen(Verbindung v, Benutzer ich, string ereignis, JObject daten)
        {
            Chat chat = EigenerChat(ich, daten);
            // Read separately so the error reply can echo the requested id.
            long chatId = Zahl(daten, "chatId") ?? 0;
            if (chat == null || !chat.Gruppe)
            {
                Antworten(v, ereignis, new JObject { ["chatId"] = chatId, ["error"] = true, ["message"] = "Teilnehmer können nur zu eigenen Gruppen hinzugefügt werden." });
                return;
            }
            var vorher = chat.Teilnehmer.Select(t => t.OpenId).ToList();
            var behalten = new List<string>(vorher);
            // Only plain openId strings count here. Unknown users and users already in the chat
            // are skipped.
            foreach (JToken t in (daten["participants"] as JArray) ?? new JArray())
            {
                string openId = (string)t;
                if (_zustand.BenutzerZuOpenId(openId) != null && !behalten.Contains(openId))
                {
                    behalten.Add(openId);
                }
            }
            // Counts only real additions. For example, with three members, the list [d, a, d,
            // unknown] adds only d, so the reply says "1 Teilnehmer hinzugefügt.".
            int neu = behalten.Count - vorher.Count;
            TeilnehmerSetzen(chat, behalten);
            chat.GeaendertAm = Zustand.Jetzt();
            Antworten(v, ereignis, new JObject { ["chatId"] = chat.ChatId, ["error"] = false, ["message"] = neu + " Teilnehmer hinzugefügt." });
            ChatUpdateVerteilen(chat, vorher, "Der Chat wurde aktualisiert.");
        }

        /// <summary>
        /// Removes the listed participants (others than oneself only by the chat admin). Each
        /// removed user gets chat.users.del; those who stay get a system message and the chat.
        /// </summary>
        private void TeilnehmerEntfernen(Benutzer ich, string ereignis, JObject daten)
        {
            long chatId = Zahl(daten, "chatId") ?? 0;
            Chat chat = EigenerChat(ich, daten);
            if (chat == null)
            {
                // This error goes to all of the user's sockets, not only the asking one.
                AnBenutzer(ich.OpenId, x => NotificationSocket.Umschlag(ereignis, new JObject { ["chatId"] = chatId, ["error"] = true, ["message"] = "Sie sind kein Teilnehmer dieses Chats." }));
                return;
            }
            bool admin = Zustand.TeilnehmerVon(chat, ich.OpenId).Admin;
            var weg = new List<string>();
            foreach (JToken t in (daten["participants"] as JArray) ?? new JArray())
            {
                string openId = (string)t;
                // Only current participants count. A non-admin may remove only himself.
                if (Zustand.TeilnehmerVon(chat, openId) != null && (openId == ich.OpenId || admin) && !weg.Contains(openId))
                {
                    weg.Add(openId);
                }
            }
            if (weg.Count == 0)
            {
                // If nothing valid was listed, the requester removes himself. For example, a
                // non-admin who lists someone else leaves the chat himself.
                weg.Add(ich.OpenId);
            }
            TeilnehmerSetzen(chat, chat.Teilnehmer.Select(t => t.OpenId).Where(o => !weg.Contains(o)).ToList());
            chat.GeaendertAm = Zustand.Jetzt();

            foreach (string openId in weg)
            {
                // Removed by someone else, leaving a group, and leaving a 1:1 chat each get their
                // own text.
                string meldung = openId != ich.OpenId ? "Sie wurden aus dem Chat entfernt." : chat.Gruppe ? "Sie haben die Gruppe verlassen." : "Der Chat wurde gelöscht.";
                AnBenutzer(openId, x => NotificationSocket.Umschlag(ereignis, new JObject { ["chatId"] = chat.ChatId, ["error"] = false, ["message"] = meldung }));
            }
            // With nobody left, no system message is written and nothing is pushed.
            if (chat.Teilnehmer.Count == 0)
            {
                return;
            }
            foreach (string openId in weg)
            {
                Benutzer b = _zustand.BenutzerZuOpenId(openId);
                string text = b.VollerName + (chat.Gruppe ? " hat die Gruppe verlassen" : " hat den Chat verlassen");
                // The system message is written as from the removed user. Zustellen reaches only
                // those still in the chat, and sends no notifications.
                Nachricht n = _zustand.NachrichtAnlegen(chat, openId, "system", text, null, null, null, Zustand.Jetzt());
                Zustellen(chat, n, false);
            }
            // The app asks for no chat after a "hat die Gruppe verlassen" message, so the new
            // participant list is pushed.
            foreach (Teilnehmer t in chat.Teilnehmer)
            {
                ChatAnBenutzer("chat.get", chat, t.OpenId);
            }
        }

        /// <summary>Clears the history for this user only; the others keep their messages.</summary>
        private void VerlaufLoeschen(Benutzer ich, string ereignis, JToken daten)
        {
            long chatId = Zahl(daten, "chatId") ?? 0;
            Chat chat = EigenerChat(ich, daten);
            if (chat == null)
            {
                AnBenutzer(ich.OpenId, x => NotificationSocket.Umschlag(ereignis, new JObject { ["chatId"] = chatId, ["error"] = true, ["message"] = "Sie sind kein Teilnehmer dieses Chats." }));
                return;
            }
            // The deletion is recorded for this participant only, as VerlaufGeloeschtBis. Read
            // time and unread count are reset at the same time.
            Teilnehmer t = Zustand.TeilnehmerVon(chat, ich.OpenId);
            long jetzt = Zustand.Jetzt();
            t.VerlaufGeloeschtBis = jetzt;
            t.GelesenAm = jetzt;
            t.Ungelesen = 0;
            // The change time moves, so chat.chats.get.period reports this chat again.
            chat.GeaendertAm = jetzt;
            // Only this user's sockets are told; the other participants get no push.
            AnBenutzer(ich.OpenId, x => NotificationSocket.Umschlag(ereignis, new JObject { ["chatId"] = chat.ChatId, ["error"] = false, ["message"] = "Der Verlauf wurde gelöscht." }));
        }
        #endregion
    }
}
