// Stand-in for the data the servers keep (sign-on sessions, the organisation's users, chats and
// messages, widgets, news, klients, tours, notifications): held in memory, seeded from data.json, and
// shaped into the JSON the app reads (wire names as the app's DTOs declare them).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace One.Server
{
    #region Daten (so in data.json, zur Laufzeit fortgeschrieben)
    public class Organisation
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string InviteCode { get; set; }
    }

    public class Dienste
    {
        public bool Careplan { get; set; } = true;
        public bool Datenbank { get; set; } = true;
    }

    public class Zusatzfeld
    {
        public string Label { get; set; }
        public string Name { get; set; }
        public bool Required { get; set; }
        public string Type { get; set; }
    }

    public class Benutzer
    {
        public string UserId { get; set; }
        public string OpenId { get; set; }
        public string Benutzername { get; set; }
        public string Passwort { get; set; }
        public string Vorname { get; set; }
        public string Nachname { get; set; }
        public string Mail { get; set; }
        public string Position { get; set; }
        public string Telefon { get; set; }
        public string Mobil { get; set; }
        public string Fax { get; set; }
        public string Strasse { get; set; }
        public string Plz { get; set; }
        public string Ort { get; set; }
        public string Gruppe { get; set; }
        public string GruppenLabel { get; set; }
        /// <summary>Organisation admin (may invite).</summary>
        public bool Admin { get; set; }
        /// <summary>May create Übergabebuch chats and sees all tours.</summary>
        public bool Uebergabebuch { get; set; }
        /// <summary>Listed for the participants step of the Übergabebuch wizard.</summary>
        public bool Mitarbeiter { get; set; }
        public string Farbe { get; set; }
        /// <summary>A media name of this server, or any other URL.</summary>
        public string Bild { get; set; }
        public Dictionary<string, string> Zusatzfelder { get; set; } = new Dictionary<string, string>();
        /// <summary>Without one, the organisation of the seed.</summary>
        public Organisation Organisation { get; set; }

        [JsonIgnore]
        public string VollerName => $"{Vorname} {Nachname}".Trim();
    }

    public class WidgetEintrag
    {
        public string Id { get; set; }
        public string Shortname { get; set; }
        public string Name { get; set; }
        public string Titel { get; set; }
        public string Beschreibung { get; set; }
        public string Farbe { get; set; }
        public bool Hinzugefuegt { get; set; }
        public int Position { get; set; }
        public bool System { get; set; }
        public string Cols { get; set; } = "1";
        public string Rows { get; set; } = "1";
    }

    public class Projektgruppe
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<Projektmitglied> Mitglieder { get; set; } = new List<Projektmitglied>();
    }

    public class Projektmitglied
    {
        public string OpenId { get; set; }
        public string Rolle { get; set; }
    }

    public class NewsKategorie
    {
        public string Id { get; set; }
        public string Parent { get; set; }
        public string Value { get; set; }
        public string Ordering { get; set; }
        public string ProjectGroupId { get; set; }
    }

    public class NewsEintrag
    {
        public string Id { get; set; }
        public string Titel { get; set; }
        public string Teaser { get; set; }
        public string Inhalt { get; set; }
        /// <summary>openId of the author.</summary>
        public string Autor { get; set; }
        public int TageAlt { get; set; }
        public NewsKategorie Kategorie { get; set; }
        /// <summary>openIds of the users who like it.</summary>
        public HashSet<string> Likes { get; set; } = new HashSet<string>();
        public List<Kommentar> Kommentare { get; set; } = new List<Kommentar>();

        [JsonIgnore]
        public DateTime ErstelltAm { get; set; }
        [JsonIgnore]
        public string Bild { get; set; }
    }

    public class Kommentar
    {
        public string Id { get; set; }
        /// <summary>openId of the author.</summary>
        public string Autor { get; set; }
        public string Text { get; set; }
    }

    public class Klient
    {
        public long Id { get; set; }
        public string Vorname { get; set; }
        public string Nachname { get; set; }
        public string Farbe { get; set; }
        [JsonIgnore]
        public string Bild { get; set; }
    }

    public class Tour
    {
        public long TourId { get; set; }
        public string Bezeichnung { get; set; }
        public string Kuerzel { get; set; }
        /// <summary>0 = today, 1 = tomorrow, 2 = the day after.</summary>
        public int Tag { get; set; }
        public List<long> Klienten { get; set; } = new List<long>();
        public List<string> Mitarbeiter { get; set; } = new List<string>();
    }

    public class ChatVorlage
    {
        public long ChatId { get; set; }
        public string Name { get; set; }
        public string Ersteller { get; set; }
        public bool Gruppe { get; set; }
        public int MinutenAlt { get; set; }
        public List<string> Teilnehmer { get; set; } = new List<string>();
        public List<NachrichtVorlage> Nachrichten { get; set; } = new List<NachrichtVorlage>();
    }

    public class NachrichtVorlage
    {
        public string Von { get; set; }
        public string Text { get; set; }
        public int MinutenAlt { get; set; }
    }

    public class BenachrichtigungVorlage
    {
        public string Empfaenger { get; set; }
        public string Kategorie { get; set; }
        public string Kopf { get; set; }
        public string Text { get; set; }
        public int MinutenAlt { get; set; }
        public AktionVorlage Aktion { get; set; }
    }

    public class AktionVorlage
    {
        public string Titel { get; set; }
        public string Service { get; set; }
        public JToken Daten { get; set; }
    }

    public class Seed
    {
        public Organisation Organisation { get; set; }
        public Dienste Dienste { get; set; } = new Dienste();
        public List<Zusatzfeld> Zusatzfelder { get; set; } = new List<Zusatzfeld>();
        public List<Benutzer> Benutzer { get; set; } = new List<Benutzer>();
        public List<WidgetEintrag> Widgets { get; set; } = new List<WidgetEintrag>();
        public List<Projektgruppe> Projektgruppen { get; set; } = new List<Projektgruppe>();
        public List<NewsEintrag> News { get; set; } = new List<NewsEintrag>();
        public List<Klient> Klienten { get; set; } = new List<Klient>();
        public List<Tour> Touren { get; set; } = new List<Tour>();
        public List<ChatVorlage> Chats { get; set; } = new List<ChatVorlage>();
        public List<BenachrichtigungVorlage> Benachrichtigungen { get; set; } = new List<BenachrichtigungVorlage>();
    }
    #endregion

    #region Laufzeitdaten
    public class Chat
    {
        public long ChatId;
        public string Name;
        public string Bild;
        public string Ersteller;
        public long ErstelltAm;
        public bool Gruppe;
        public long PatientId;
        public long? Ereigniszeitpunkt;
        public string AngelegtDurch;
        /// <summary>Last change of anything a chat list shows; drives chat.chats.get.period.</summary>
        public long GeaendertAm;
        public List<Teilnehmer> Teilnehmer = new List<Teilnehmer>();
        /// <summary>For a 1:1 chat the two openIds it was made for; its name and image are the other's.</summary>
        public List<string> Paar = new List<string>();
    }

    public class Teilnehmer
    {
        public string OpenId;
        /// <summary>Chat admin (the creator of a group).</summary>
        public bool Admin;
        /// <summary>When the last message was read; null while a newer one is unread.</summary>
        public long? GelesenAm;
        public long Ungelesen;
        /// <summary>Messages up to this time are hidden for this participant (history cleared).</summary>
        public long VerlaufGeloeschtBis;
    }

    public class Nachricht
    {
        public long MessageId;
        public string TmpId;
        public long ChatId;
        public string Von;
        public long Zeit;
        public string Typ;
        public string Text;
        public string Bild;
        public string Status;
        public string AngelegtDurch;
    }

    public class Benachrichtigung
    {
        public string Id;
        public string Empfaenger;
        public string Kopf;
        public string Text;
        public string SummaryKey;
        public long Datum;
        public string Typ;
        public string Kategorie;
        public List<Aktion> Aktionen = new List<Aktion>();
    }

    public class Aktion
    {
        public string Titel;
        public string Tooltip;
        public string Service;
        public JToken Daten;
        public string Bild;
    }
    #endregion

    /// <summary>
    /// All server state. Every read and change happens under <see cref="Sperre"/>; the JSON helpers
    /// expect the caller to hold it.
    /// </summary>
    public class Zustand
    {
        #region Felder
        public readonly object Sperre = new object();
        public readonly Medien Medien = new Medien();

        public Organisation Organisation;
        public Dienste Dienste;
        public List<Zusatzfeld> Zusatzfelder;
        public List<Benutzer> Benutzer;
        public List<WidgetEintrag> Widgets;
        public List<Projektgruppe> Projektgruppen;
        public List<NewsEintrag> News;
        public List<Klient> Klienten;
        public List<Tour> Touren;

        public readonly List<Chat> Chats = new List<Chat>();
        public readonly List<Nachricht> Nachrichten = new List<Nachricht>();
        public readonly List<Benachrichtigung> Benachrichtigungen = new List<Benachrichtigung>();
        /// <summary>Per openId: chats the user left or was removed from (answer to chat.chats.get.del).</summary>
        public readonly Dictionary<string, HashSet<long>> EntfernteChats = new Dictionary<string, HashSet<long>>();
        /// <summary>token -> openId, one per login.</summary>
        public readonly Dictionary<string, string> Sitzungen = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>authIds handed out by the first authenticate call, waiting for the second.</summary>
        public readonly HashSet<string> Anmeldevorgaenge = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>Push registrations (deviceId -> registration).</summary>
        public readonly Dictionary<string, JObject> Geraete = new Dictionary<string, JObject>(StringComparer.Ordinal);
        /// <summary>Invited mail addresses (lower case).</summary>
        public readonly List<string> Einladungen = new List<string>();
        /// <summary>Per session token: ids of the notifications its sockets already got (no repeats on reconnect).</summary>
        public readonly Dictionary<string, HashSet<string>> Zugestellt = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        /// <summary>Open socket connections per openId (both websockets); more than 0 is "online".</summary>
        public readonly Dictionary<string, int> Verbindungszahl = new Dictionary<string, int>();
        public readonly Dictionary<string, long> LetzteAktivitaet = new Dictionary<string, long>();

        private long _naechsteChatId = 1;
        private long _naechsteMessageId = 1;
        private long _naechsteKommentarId = 1;
        #endregion

        public static long Jetzt()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        #region Laden
        /// <summary>
        /// Reads the seed file; without a path it takes data.json beside this assembly.
        /// </summary>
        public static Zustand Laden(string datei)
        {
            if (string.IsNullOrEmpty(datei))
            {
                datei = Path.Combine(Path.GetDirectoryName(typeof(Zustand).Assembly.Location), "data.json");
            }
            Seed seed = JsonConvert.DeserializeObject<Seed>(File.ReadAllText(datei));
            var z = new Zustand();
            z.Organisation = seed.Organisation ?? new Organisation { Id = 1, Name = "Organisation" };
            z.Dienste = seed.Dienste ?? new Dienste();
            z.Zusatzfelder = seed.Zusatzfelder ?? new List<Zusatzfeld>();
            z.Benutzer = seed.Benutzer ?? new List<Benutzer>();
            z.Widgets = seed.Widgets ?? new List<WidgetEintrag>();
            z.Projektgruppen = seed.Projektgruppen ?? new List<Projektgruppe>();
            z.News = seed.News ?? new List<NewsEintrag>();
            z.Klienten = seed.Klienten ?? new List<Klient>();
            z.Touren = seed.Touren ?? new List<Tour>();

            // Images of the seed are solid PNGs in each entry's colour, one unique name each.
            foreach (var b in z.Benutzer)
            {
                b.Zusatzfelder = b.Zusatzfelder ?? new Dictionary<string, string>();
                b.Organisation = b.Organisation ?? z.Organisation;
                b.Bild = "benutzer-" + b.UserId + ".png";
                z.Medien.Ablegen(b.Bild, Medien.Png(32, 32, b.Farbe), "image/png");
            }
            foreach (var w in z.Widgets)
            {
                z.Medien.Ablegen(WidgetIcon(w), Medien.Png(32, 32, w.Farbe), "image/png");
            }
            foreach (var k in z.Klienten)
            {
                k.Bild = "klient-" + k.Id + ".png";
                z.Medien.Ablegen(k.Bild, Medien.Png(32, 32, k.Farbe), "image/png");
            }
            foreach (var n in z.News)
            {
                n.Likes = n.Likes ?? new HashSet<string>();
                n.Kommentare = n.Kommentare ?? new List<Kommentar>();
                n.ErstelltAm = DateTime.Now.Date.AddHours(8).AddDays(-n.TageAlt);
                n.Bild = "news-" + n.Id + ".png";
                z.Medien.Ablegen(n.Bild, Medien.Png(64, 38, "#5D6D7E"), "image/png");
            }

            long jetzt = Jetzt();
            foreach (var vorlage in seed.Chats ?? new List<ChatVorlage>())
            {
                var chat = new Chat
                {
                    ChatId = vorlage.ChatId,
                    Name = vorlage.Name,
                    Ersteller = vorlage.Ersteller,
                    Gruppe = vorlage.Gruppe,
                    ErstelltAm = jetzt - vorlage.MinutenAlt * 60000L,
                    AngelegtDurch = "web",
                };
                chat.GeaendertAm = chat.ErstelltAm;
                foreach (string openId in vorlage.Teilnehmer)
                {
                    chat.Teilnehmer.Add(new Teilnehmer { OpenId = openId, Admin = chat.Gruppe && openId == vorlage.Ersteller, GelesenAm = chat.ErstelltAm });
                }
                if (!chat.Gruppe)
                {
                    chat.Paar.AddRange(vorlage.Teilnehmer);
                }
                z.Chats.Add(chat);
                z._naechsteChatId = Math.Max(z._naechsteChatId, chat.ChatId + 1);
                foreach (var n in vorlage.Nachrichten)
                {
                    z.NachrichtAnlegen(chat, n.Von, "text", n.Text, null, null, "web", jetzt - n.MinutenAlt * 60000L);
                }
            }

            foreach (var vorlage in seed.Benachrichtigungen ?? new List<BenachrichtigungVorlage>())
            {
                var bn = new Benachrichtigung
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Empfaenger = vorlage.Empfaenger,
                    Kopf = vorlage.Kopf,
                    Text = vorlage.Text,
                    Kategorie = vorlage.Kategorie,
                    Typ = vorlage.Kategorie,
                    SummaryKey = vorlage.Kategorie,
                    Datum = jetzt - vorlage.MinutenAlt * 60000L,
                };
                if (vorlage.Aktion != null)
                {
                    bn.Aktionen.Add(new Aktion { Titel = vorlage.Aktion.Titel, Tooltip = vorlage.Aktion.Titel, Service = vorlage.Aktion.Service, Daten = vorlage.Aktion.Daten });
                }
                z.Benachrichtigungen.Add(bn);
            }
            return z;
        }

        public static string WidgetIcon(WidgetEintrag w)
        {
            return "widget-" + w.Id + ".png";
        }
        #endregion

        #region Suchen
        public Benutzer BenutzerZuOpenId(string openId)
        {
            return openId == null ? null : Benutzer.FirstOrDefault(b => b.OpenId == openId);
        }

        /// <summary>The users of that user's organisation.</summary>
        public IEnumerable<Benutzer> Kollegen(Benutzer b)
        {
            return Benutzer.Where(k => k.Organisation == b.Organisation);
        }

        /// <summary>The organisation of that name a user is in, or a new one.</summary>
        public Organisation OrganisationNamens(string name)
        {
            return Benutzer.Select(b => b.Organisation).Prepend(Organisation).FirstOrDefault(o => o.Name == name)
                ?? new Organisation { Id = Benutzer.Max(b => b.Organisation.Id) + 1, Name = name };
        }

        /// <summary>A login name is the user name or the mail address, in any letter case.</summary>
        public Benutzer BenutzerZuAnmeldename(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            name = name.Trim();
            return Benutzer.FirstOrDefault(b => string.Equals(b.Benutzername, name, StringComparison.OrdinalIgnoreCase)
                                             || string.Equals(b.Mail, name, StringComparison.OrdinalIgnoreCase));
        }

        public Benutzer BenutzerZuToken(string token)
        {
            string openId;
            if (token != null && Sitzungen.TryGetValue(token, out openId))
            {
                return BenutzerZuOpenId(openId);
            }
            return null;
        }

        public Chat ChatZuId(long chatId)
        {
            return Chats.FirstOrDefault(c => c.ChatId == chatId);
        }

        public static Teilnehmer TeilnehmerVon(Chat chat, string openId)
        {
            return chat?.Teilnehmer.FirstOrDefault(t => t.OpenId == openId);
        }

        public List<Chat> ChatsVon(string openId)
        {
            return Chats.Where(c => TeilnehmerVon(c, openId) != null).ToList();
        }

        /// <summary>Messages of a chat the user may see, oldest first.</summary>
        public List<Nachricht> SichtbareNachrichten(Chat chat, string openId)
        {
            Teilnehmer t = TeilnehmerVon(chat, openId);
            long ab = t?.VerlaufGeloeschtBis ?? 0;
            return Nachrichten.Where(n => n.ChatId == chat.ChatId && n.Zeit > ab).OrderBy(n => n.Zeit).ThenBy(n => n.MessageId).ToList();
        }

        public bool IstOnline(string openId)
        {
            int zahl;
            return Verbindungszahl.TryGetValue(openId, out zahl) && zahl > 0;
        }
        #endregion

        #region Ändern
        public string NeueSitzung(Benutzer b)
        {
            string token = "AQIC5w" + Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N").Substring(0, 8);
            Sitzungen[token] = b.OpenId;
            return token;
        }

        public long NeueChatId()
        {
            return _naechsteChatId++;
        }

        public string NeueKommentarId()
        {
            return "c-n" + (_naechsteKommentarId++);
        }

        /// <summary>
        /// Stores a message and updates the chat: the sender has read everything, every other
        /// participant has one more unread message.
        /// </summary>
        public Nachricht NachrichtAnlegen(Chat chat, string von, string typ, string text, string bild, string tmpId, string angelegtDurch, long zeit)
        {
            var n = new Nachricht
            {
                MessageId = _naechsteMessageId++,
                TmpId = tmpId,
                ChatId = chat.ChatId,
                Von = von,
                Zeit = zeit,
                Typ = typ,
                Text = text ?? "",
                Bild = bild,
                Status = "sent",
                AngelegtDurch = angelegtDurch,
            };
            Nachrichten.Add(n);
            foreach (var t in chat.Teilnehmer)
            {
                if (t.OpenId == von)
                {
                    t.GelesenAm = zeit;
                    t.Ungelesen = 0;
                }
                else
                {
                    t.GelesenAm = null;
                    t.Ungelesen++;
                }
            }
            chat.GeaendertAm = Math.Max(zeit, Jetzt());
            return n;
        }

        public void ChatEntfernt(string openId, long chatId)
        {
            HashSet<long> menge;
            if (!EntfernteChats.TryGetValue(openId, out menge))
            {
                menge = new HashSet<long>();
                EntfernteChats[openId] = menge;
            }
            menge.Add(chatId);
        }

        public void ChatWiederAufgenommen(string openId, long chatId)
        {
            HashSet<long> menge;
            if (EntfernteChats.TryGetValue(openId, out menge))
            {
                menge.Remove(chatId);
            }
        }
        #endregion

        #region JSON
        /// <summary>
        /// A media name of this server becomes an absolute URL on the host the caller used; any
        /// other value is passed on as it is.
        /// </summary>
        public string MedienUrl(string bild, string basis)
        {
            if (string.IsNullOrEmpty(bild))
            {
                return null;
            }
            return Medien.Enthaelt(bild) ? basis + "/media/" + bild : bild;
        }

        /// <summary>The reverse of <see cref="MedienUrl"/>: a URL of this server's media becomes its name.</summary>
        public string MedienName(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            int pos = url.LastIndexOf("/media/", StringComparison.Ordinal);
            if (pos >= 0)
            {
                string name = url.Substring(pos + "/media/".Length);
                int ende = name.IndexOfAny(new[] { '?', '#' });
                if (ende >= 0)
                {
                    name = name.Substring(0, ende);
                }
                if (Medien.Enthaelt(name))
                {
                    return name;
                }
            }
            return url;
        }

        /// <summary>UserDto; chat participants carry their read time and chat-admin flag.</summary>
        public JObject UserJson(Benutzer b, string basis, Teilnehmer t = null)
        {
            if (b == null)
            {
                return null;
            }
            return new JObject
            {
                ["userId"] = b.UserId,
                ["openId"] = b.OpenId,
                ["firstName"] = b.Vorname,
                ["lastName"] = b.Nachname,
                ["name"] = b.VollerName,
                ["position"] = b.Position,
                ["phone"] = b.Telefon,
                ["fax"] = b.Fax,
                ["image"] = MedienUrl(b.Bild, basis),
                ["mobile"] = b.Mobil,
                ["currentpassword"] = null,
                ["password"] = null,
                ["mail"] = b.Mail,
                ["disabled"] = false,
                ["street"] = b.Strasse,
                ["zipcode"] = b.Plz,
                ["city"] = b.Ort,
                ["group"] = new JObject { ["name"] = b.Gruppe, ["label"] = b.GruppenLabel, ["admin"] = b.Admin ? "true" : "false" },
                ["organisation"] = new JObject { ["id"] = b.Organisation.Id, ["name"] = b.Organisation.Name },
                ["lastMessageReadAt"] = t?.GelesenAm,
                ["admin"] = t != null && t.Admin,
            };
        }

        /// <summary>UserinfoDto (lower-case firstname/lastname, boolean group admin, online status).</summary>
        public JObject UserinfoJson(Benutzer b, string basis)
        {
            var felder = new JObject();
            foreach (var paar in b.Zusatzfelder)
            {
                felder[paar.Key] = paar.Value;
            }
            return new JObject
            {
                ["userId"] = b.UserId,
                ["openId"] = b.OpenId,
                ["name"] = b.VollerName,
                ["firstname"] = b.Vorname,
                ["lastname"] = b.Nachname,
                ["group"] = new JObject { ["name"] = b.Gruppe, ["label"] = b.GruppenLabel, ["admin"] = b.Admin, ["defaultGroup"] = false },
                ["position"] = b.Position,
                ["activated"] = true,
                ["industryNotification"] = false,
                ["disabled"] = false,
                ["customFields"] = felder,
                ["status"] = IstOnline(b.OpenId) ? "online" : "offline",
                ["settings"] = new JObject(),
                ["image"] = MedienUrl(b.Bild, basis),
                ["phone"] = b.Telefon,
                ["mail"] = b.Mail,
                ["fax"] = b.Fax,
                ["mobile"] = b.Mobil,
                ["street"] = b.Strasse,
                ["zipcode"] = b.Plz,
                ["city"] = b.Ort,
                ["organisation"] = new JObject { ["id"] = b.Organisation.Id, ["name"] = b.Organisation.Name, ["inviteCode"] = b.Organisation.InviteCode },
            };
        }

        /// <summary>
        /// ChatDto as one participant sees it: a 1:1 chat is named after the other person, and the
        /// counters and last message are the viewer's own.
        /// </summary>
        public JObject ChatJson(Chat chat, string betrachter, string basis)
        {
            List<Nachricht> sichtbar = SichtbareNachrichten(chat, betrachter);
            Nachricht letzte = sichtbar.LastOrDefault();
            string name = chat.Name;
            string bild = chat.Bild;
            if (!chat.Gruppe)
            {
                Benutzer anderer = BenutzerZuOpenId(chat.Paar.FirstOrDefault(o => o != betrachter));
                if (anderer != null)
                {
                    name = anderer.VollerName;
                    bild = anderer.Bild;
                }
            }
            Teilnehmer ich = TeilnehmerVon(chat, betrachter);
            string ereignis = null;
            if (chat.Ereigniszeitpunkt != null)
            {
                ereignis = DateTimeOffset.FromUnixTimeMilliseconds(chat.Ereigniszeitpunkt.Value).LocalDateTime.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
            }
            return new JObject
            {
                ["chatId"] = chat.ChatId,
                ["name"] = name ?? "",
                ["image"] = MedienUrl(bild, basis),
                ["creator"] = UserJson(BenutzerZuOpenId(chat.Ersteller), basis),
                ["createdAt"] = chat.ErstelltAm,
                ["participants"] = new JArray(chat.Teilnehmer.Select(t => UserJson(BenutzerZuOpenId(t.OpenId), basis, t)).Where(u => u != null)),
                ["lastMessage"] = letzte == null ? "" : Kurztext(letzte),
                ["lastActivity"] = letzte?.Zeit ?? chat.ErstelltAm,
                ["status"] = "active",
                ["patientId"] = chat.PatientId,
                ["countMessages"] = sichtbar.Count,
                ["ereigniszeitpunkt"] = chat.Ereigniszeitpunkt,
                ["formattedEreigniszeitpunkt"] = ereignis,
                ["countNewMessages"] = ich?.Ungelesen ?? 0,
                ["gruppenChat"] = chat.Gruppe,
            };
        }

        public static string Kurztext(Nachricht n)
        {
            if (n.Typ == "image" && string.IsNullOrEmpty(n.Text))
            {
                return "Bild";
            }
            return n.Text ?? "";
        }

        /// <summary>MessageDto; the tmpId is left out where it means nothing to the receiver.</summary>
        public JObject MessageJson(Nachricht n, string basis, bool mitTmpId = true)
        {
            return new JObject
            {
                ["tmpId"] = mitTmpId ? n.TmpId : null,
                ["messageId"] = n.MessageId,
                ["status"] = n.Status,
                ["chatId"] = n.ChatId,
                ["timestamp"] = n.Zeit,
                ["type"] = n.Typ,
                ["message"] = n.Text ?? "",
                ["submitter"] = UserJson(BenutzerZuOpenId(n.Von), basis),
                ["image"] = n.Typ == "file" ? null : MedienUrl(n.Bild, basis),
                ["images"] = null,
                ["src"] = n.Typ == "file" ? MedienUrl(n.Bild, basis) : null,
            };
        }

        public JObject KlientJson(Klient k, string basis)
        {
            return new JObject
            {
                ["patientId"] = k.Id,
                ["firstname"] = k.Vorname,
                ["lastname"] = k.Nachname,
                ["image"] = MedienUrl(k.Bild, basis),
            };
        }

        /// <summary>
        /// TourenansichtDto: users with the Übergabebuch right see every tour, the others the tours
        /// they are on. A tour lists the viewer's Übergabebuch chats about its klients.
        /// </summary>
        public JObject TourenJson(Benutzer b, string basis)
        {
            var touren = Touren.Where(t => b.Uebergabebuch || t.Mitarbeiter.Contains(b.OpenId)).ToList();
            Func<int, JArray> tag = nr => new JArray(touren.Where(t => t.Tag == nr).Select(t => new JObject
            {
                ["tourId"] = t.TourId,
                ["bezeichnung"] = t.Bezeichnung,
                ["kuerzel"] = t.Kuerzel,
                ["chats"] = new JArray(ChatsVon(b.OpenId).Where(c => c.PatientId != 0 && t.Klienten.Contains(c.PatientId)).Select(c => ChatJson(c, b.OpenId, basis))),
            }));
            return new JObject
            {
                ["today"] = tag(0),
                ["tomorrow"] = tag(1),
                ["dayAfterTomorrow"] = tag(2),
            };
        }

        public JObject WidgetJson(WidgetEintrag w, string basis)
        {
            string url = basis + "/widget-app/" + w.Id;
            return new JObject
            {
                ["id"] = w.Id,
                ["cols"] = w.Cols,
                ["maxcols"] = "3",
                ["rows"] = w.Rows,
                ["added"] = w.Hinzugefuegt,
                ["maxrows"] = "3",
                ["available"] = true,
                ["obligatory"] = w.System ? "true" : "false",
                ["system"] = w.System,
                ["systemRequired"] = false,
                ["url"] = url,
                ["information"] = new JObject
                {
                    ["version"] = "1.0",
                    ["name"] = w.Name,
                    ["link"] = url,
                    ["title"] = w.Titel,
                    ["description"] = new JObject { ["image"] = null, ["html"] = w.Beschreibung, ["mainColor"] = w.Farbe },
                    ["appearance"] = new JObject { ["image"] = MedienUrl(WidgetIcon(w), basis), ["html"] = null, ["mainColor"] = w.Farbe },
                },
                ["configuration"] = null,
                ["configurationData"] = null,
                ["groups"] = null,
                ["shortname"] = w.Shortname,
                ["icon"] = MedienUrl(WidgetIcon(w), basis),
            };
        }

        public JObject NewsJson(NewsEintrag n, string basis)
        {
            string organisation = Organisation.Id.ToString(CultureInfo.InvariantCulture);
            return new JObject
            {
                ["id"] = n.Id,
                ["image"] = MedienUrl(n.Bild, basis),
                ["link"] = basis + "/widget-app/cydelix.intranetnews#!/news/" + n.Id,
                ["title"] = n.Titel,
                ["pubDate"] = n.ErstelltAm.ToString("r", CultureInfo.InvariantCulture),
                ["content"] = n.Inhalt,
                ["teaser"] = n.Teaser,
                ["createdBy"] = BenutzerZuOpenId(n.Autor)?.VollerName ?? n.Autor,
                ["createdAt"] = n.ErstelltAm.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                ["category"] = n.Kategorie == null ? null : new JObject
                {
                    ["id"] = n.Kategorie.Id,
                    ["parent"] = n.Kategorie.Parent,
                    ["organisationId"] = organisation,
                    ["value"] = n.Kategorie.Value,
                    ["ordering"] = n.Kategorie.Ordering,
                    ["projectGroupId"] = n.Kategorie.ProjectGroupId,
                },
                ["organisationId"] = organisation,
            };
        }

        /// <summary>NewsCommentDto; userId is the author's userId, which the app compares with UserinfoDto.userId.</summary>
        public JObject KommentarJson(Kommentar k, NewsEintrag n)
        {
            return new JObject
            {
                ["id"] = k.Id,
                ["commentValue"] = k.Text,
                ["userId"] = BenutzerZuOpenId(k.Autor)?.UserId ?? k.Autor,
                ["newsId"] = n.Id,
            };
        }

        public JObject LikeJson(NewsEintrag n, string openId)
        {
            return new JObject
            {
                ["error"] = false,
                ["likes"] = n.Likes.Count.ToString(CultureInfo.InvariantCulture),
                ["isLiked"] = n.Likes.Contains(openId),
            };
        }

        /// <summary>NotificationDataDto; actions are always a list, since the app drops one without.</summary>
        public JObject BenachrichtigungJson(Benachrichtigung bn, string basis)
        {
            return new JObject
            {
                ["id"] = bn.Id,
                ["head"] = bn.Kopf,
                ["body"] = bn.Text,
                ["summaryKey"] = bn.SummaryKey,
                ["date"] = bn.Datum,
                ["type"] = bn.Typ,
                ["category"] = bn.Kategorie,
                ["actions"] = new JArray(bn.Aktionen.Select(a => new JObject
                {
                    ["title"] = a.Titel,
                    ["tooltip"] = a.Tooltip,
                    ["service"] = a.Service,
                    ["data"] = a.Daten?.DeepClone(),
                    ["image"] = MedienUrl(a.Bild, basis),
                })),
            };
        }
        #endregion

        #region Anfrage
        /// <summary>
        /// The signed-in user of a request. The token may come as any of the app's clients send
        /// it: a cookie or header named iPlanetDirectoryPro in any letter case, an access_token
        /// cookie, or a Bearer header. Requests can carry it twice (a client default plus a
        /// per-request cookie), so the first that names a session counts.
        /// </summary>
        public Benutzer BenutzerAus(HttpRequest anfrage)
        {
            return BenutzerZuToken(SitzungAus(anfrage));
        }

        /// <summary>The first token of the request that names a session, or null.</summary>
        public string SitzungAus(HttpRequest anfrage)
        {
            return TokenKandidaten(anfrage).FirstOrDefault(t => Sitzungen.ContainsKey(t));
        }

        private static IEnumerable<string> TokenKandidaten(HttpRequest anfrage)
        {
            foreach (var kopf in anfrage.Headers)
            {
                if (string.Equals(kopf.Key, "iplanetdirectorypro", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (string wert in kopf.Value)
                    {
                        yield return (wert ?? "").Trim();
                    }
                }
            }
            foreach (string wert in anfrage.Headers["Cookie"])
            {
                foreach (string teil in (wert ?? "").Split(';', ','))
                {
                    int gleich = teil.IndexOf('=');
                    if (gleich <= 0)
                    {
                        continue;
                    }
                    string name = teil.Substring(0, gleich).Trim();
                    if (string.Equals(name, "iplanetdirectorypro", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(name, "access_token", StringComparison.OrdinalIgnoreCase))
                    {
                        yield return teil.Substring(gleich + 1).Trim().Trim('"');
                    }
                }
            }
            string autorisierung = anfrage.Headers["Authorization"].ToString();
            if (autorisierung.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                yield return autorisierung.Substring(7).Trim();
            }
        }

        /// <summary>Scheme and host the caller used, for absolute media URLs.</summary>
        public static string BasisAus(HttpRequest anfrage)
        {
            return anfrage.Scheme + "://" + anfrage.Host.Value;
        }
        #endregion
    }
}
