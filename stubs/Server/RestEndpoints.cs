// Stand-in for the REST side of the servers: the sign-on server (/sso), the chat service
// (/chat-api, /careplan, /datenbank), the widget/news service (/widget-api) and the media files
// (/media). Paths and shapes as the app's OneAuthentication, ChatRestful and WidgetRestful use them.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace One.Server
{
    /// <summary>
    /// Maps each REST route onto handlers that share one Zustand and the ChatSocket and
    /// NotificationSocket taken from the app's services. Most routes go through MitBenutzer, which
    /// finds the signed-in user from the request and runs the handler while holding Zustand.Sperre,
    /// or answers 401 with {"error":true,"message"}. Handlers that read the body first go through
    /// MitBenutzerAsync, which holds the lock only for that lookup, so they lock around their own
    /// state changes. The sign-on, /careplan, /datenbank, widget page and portal routes need no
    /// session. Sign-on takes two requests: an empty body gets a one-use authId and the name and
    /// password callbacks, and the filled-in callbacks get a session token. Profile edits, comments
    /// and membership changes are handed to the sockets, which push them to connected clients.
    /// </summary>
    public static class RestEndpoints
    {
        public static void Abbilden(WebApplication app)
        {
            Zustand z = app.Services.GetRequiredService<Zustand>();
            ChatSocket chatSocket = app.Services.GetRequiredService<ChatSocket>();
            NotificationSocket notificationSocket = app.Services.GetRequiredService<NotificationSocket>();

            #region Anmeldung (SSO)
            app.MapPost("/sso/json/authenticate", (HttpContext c) => Authentifizieren(c, z));
            app.MapPost("/sso/json/sessions/{token}", (HttpContext c) => SitzungPruefen(c, z));
            #endregion

            #region Chat-Service
            app.MapGet("/chat-api/currentuser", (HttpContext c) => MitBenutzer(c, z, ich => Json(c, z.UserJson(ich, Zustand.BasisAus(c.Request)))));
            app.MapGet("/chat-api/users", (HttpContext c) => MitBenutzer(c, z, ich =>
                Json(c, new JArray(z.Kollegen(ich).Select(b => z.UserinfoJson(b, Zustand.BasisAus(c.Request)))))));
            app.MapGet("/chat-api/users/{userId}", (HttpContext c) => MitBenutzer(c, z, ich => BenutzerLesen(c, z, ich)));
            app.MapPost("/chat-api/users/{userId}", (HttpContext c) => MitBenutzerAsync(c, z, ich => BenutzerSchreiben(c, z, chatSocket, ich)));
            app.MapGet("/chat-api/customfields", (HttpContext c) => MitBenutzer(c, z, ich =>
                Json(c, new JObject { ["customFields"] = new JArray(z.Zusatzfelder.Select(f => new JObject { ["label"] = f.Label, ["name"] = f.Name, ["required"] = f.Required, ["type"] = f.Type })) })));
            app.MapPost("/chat-api/fileupload", (HttpContext c) => MitBenutzerAsync(c, z, ich => Hochladen(c, z)));
            app.MapPost("/chat-api/ping", (HttpContext c) => MitBenutzer(c, z, ich =>
            {
                z.LetzteAktivitaet[ich.OpenId] = Zustand.Jetzt();
                return Json(c, new JObject { ["status"] = "ok", ["serverTime"] = Zustand.Jetzt() });
            }));
            app.MapPut("/chat-api/pushnotification/register", (HttpContext c) => MitBenutzerAsync(c, z, ich => GeraetRegistrieren(c, z, ich)));
            app.MapDelete("/chat-api/notifications/{id}", (HttpContext c) => MitBenutzer(c, z, ich => BenachrichtigungLoeschen(c, z, ich)));
            app.MapPost("/chat-api/invite", (HttpContext c) => MitBenutzerAsync(c, z, ich => Einladen(c, z, ich)));
            app.MapGet("/chat-api/chat/{chatId}/messages", (HttpContext c) => MitBenutzer(c, z, ich => ChatNachrichten(c, z, ich)));
            app.MapGet("/careplan", (HttpContext c) => Erreichbar(c, z.Dienste.Careplan, "Careplan"));
            app.MapGet("/datenbank", (HttpContext c) => Erreichbar(c, z.Dienste.Datenbank, "Datenbank"));
            app.MapGet("/media/{name}", (HttpContext c) => MitBenutzer(c, z, ich => MedienLiefern(c, z)));
            #endregion

            #region Widget- und News-Service
            app.MapGet("/widget-api/dashboard/widgets", (HttpContext c) => MitBenutzer(c, z, ich =>
                Json(c, new JArray(z.Widgets.Select(w => z.WidgetJson(w, Zustand.BasisAus(c.Request)))))));
            app.MapGet("/widget-api/dashboard/order", (HttpContext c) => MitBenutzer(c, z, ich =>
                Json(c, new JArray(z.Widgets.Where(w => w.Hinzugefuegt).OrderBy(w => w.Position).Select(w => z.WidgetJson(w, Zustand.BasisAus(c.Request)))))));
            app.MapGet("/widget-api/news", (HttpContext c) => MitBenutzer(c, z, ich =>
                Json(c, new JArray(z.News.OrderByDescending(n => n.ErstelltAm).Select(n => z.NewsJson(n, Zustand.BasisAus(c.Request)))))));
            app.MapGet("/widget-api/news/comments/all/{newsId}", (HttpContext c) => MitNews(c, z, (ich, n) =>
                Json(c, new JObject
                {
                    ["error"] = false,
                    ["comments"] = n.Kommentare.Count.ToString(CultureInfo.InvariantCulture),
                    ["allCommentsOfNews"] = new JArray(n.Kommentare.Select(k => z.KommentarJson(k, n))),
                })));
            app.MapGet("/widget-api/news/likes/{newsId}", (HttpContext c) => MitNews(c, z, (ich, n) => Json(c, z.LikeJson(n, ich.OpenId))));
            app.MapPost("/widget-api/news/likes/{newsId}", (HttpContext c) => MitNews(c, z, (ich, n) =>
            {
                // The body is {'newsId':'…'} in single quotes; the id in the path is the one used.
                n.Likes.Add(ich.OpenId);
                return Json(c, z.LikeJson(n, ich.OpenId));
            }));
            app.MapDelete("/widget-api/news/likes/{newsId}", (HttpContext c) => MitNews(c, z, (ich, n) =>
            {
                n.Likes.Remove(ich.OpenId);
                return Json(c, z.LikeJson(n, ich.OpenId));
            }));
            app.MapPost("/widget-api/news/comments", (HttpContext c) => MitBenutzerAsync(c, z, ich => Kommentieren(c, z, notificationSocket, ich)));
            app.MapGet("/widget-api/projectgroupusers/{id}", (HttpContext c) => MitBenutzer(c, z, ich => Projektgruppe(c, z)));
            app.MapGet("/widget-app/{id}", (HttpContext c) => WidgetSeite(c, z));
            #endregion

            #region Portal
            // What the organisation's web portal does; the app never calls these, a person does (curl).
            app.MapPost("/portal/users", (HttpContext c) => Aufnehmen(c, z, notificationSocket));
            app.MapDelete("/portal/users/{openId}", (HttpContext c) => Verlassen(c, z, notificationSocket));
            app.MapPut("/portal/users/{openId}/organisation", (HttpContext c) => Verlassen(c, z, notificationSocket));
            #endregion
        }

        #region Hilfen
        private static Task Json(HttpContext c, JToken daten, int status = StatusCodes.Status200OK)
        {
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=utf-8";
            return c.Response.WriteAsync(daten == null ? "null" : daten.ToString(Formatting.None), Encoding.UTF8);
        }

        private static Task Fehler(HttpContext c, int status, string meldung)
        {
            return Json(c, new JObject { ["error"] = true, ["message"] = meldung }, status);
        }

        /// <summary>Runs the handler under the state lock with the signed-in user, or answers 401.</summary>
        private static Task MitBenutzer(HttpContext c, Zustand z, Func<Benutzer, Task> handler)
        {
            lock (z.Sperre)
            {
                Benutzer ich = z.BenutzerAus(c.Request);
                if (ich == null)
                {
                    return Fehler(c, StatusCodes.Status401Unauthorized, "Nicht angemeldet.");
                }
                return handler(ich);
            }
        }

        /// <summary>For handlers that read the body first; they take the lock themselves.</summary>
        private static Task MitBenutzerAsync(HttpContext c, Zustand z, Func<Benutzer, Task> handler)
        {
            Benutzer ich;
            lock (z.Sperre)
            {
                ich = z.BenutzerAus(c.Request);
            }
            if (ich == null)
            {
                return Fehler(c, StatusCodes.Status401Unauthorized, "Nicht angemeldet.");
            }
            return handler(ich);
        }

        private static Task MitNews(HttpContext c, Zustand z, Func<Benutzer, NewsEintrag, Task> handler)
        {
            return MitBenutzer(c, z, ich =>
            {
                string id = (string)c.Request.RouteValues["newsId"];
                NewsEintrag n = z.News.FirstOrDefault(x => x.Id == id);
                if (n == null)
                {
                    return Fehler(c, StatusCodes.Status404NotFound, "News nicht gefunden.");
                }
                return handler(ich, n);
            });
        }

        /// <summary>The body as JSON whatever the content type (the app sends text/plain); null if it is none.</summary>
        private static async Task<JToken> KoerperLesen(HttpContext c)
        {
            string text;
            using (var leser = new StreamReader(c.Request.Body, Encoding.UTF8))
            {
                text = await leser.ReadToEndAsync();
            }
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            try
            {
                return JToken.Parse(text);
            }
            catch (JsonException)
            {
                return null;
            }
        }

        private static string Text(JToken daten, string name)
        {
            JToken wert = (daten as JObject)?[name];
            return wert == null || wert.Type == JTokenType.Null ? null : wert.ToString();
        }
        #endregion

        #region Anmeldung (SSO)
        /// <summary>
        /// The two-step callback exchange: an empty body gets an authId and the name/password
        /// callbacks; the filled-in callbacks get {"tokenId"} (a new session) or 401.
        /// </summary>
        private static async Task Authentifizieren(HttpContext c, Zustand z)
        {
            JObject anfrage = await KoerperLesen(c) as JObject;
            JArray callbacks = anfrage?["callbacks"] as JArray;
            if (callbacks == null)
            {
                string authId = Guid.NewGuid().ToString("N");
                lock (z.Sperre)
                {
                    z.Anmeldevorgaenge.Add(authId);
                }
                await Json(c, new JObject
                {
                    ["authId"] = authId,
                    ["template"] = "",
                    ["stage"] = "DataStore1",
                    ["header"] = "Anmelden",
                    ["callbacks"] = new JArray
                    {
                        new JObject
                        {
                            ["type"] = "NameCallback",
                            ["output"] = new JArray { new JObject { ["name"] = "prompt", ["value"] = "Benutzername" } },
                            ["input"] = new JArray { new JObject { ["name"] = "IDToken1", ["value"] = "" } },
                        },
                        new JObject
                        {
                            ["type"] = "PasswordCallback",
                            ["output"] = new JArray { new JObject { ["name"] = "prompt", ["value"] = "Passwort" } },
                            ["input"] = new JArray { new JObject { ["name"] = "IDToken2", ["value"] = "" } },
                        },
                    },
                });
                return;
            }

            string name = null, passwort = null;
            try
            {
                name = (string)callbacks[0]["input"][0]["value"];
                passwort = (string)callbacks[1]["input"][0]["value"];
            }
            catch (Exception)
            {
            }
            string token = null;
            lock (z.Sperre)
            {
                // Each authId serves one attempt; the second answer has no authId in it, as the
                // app takes any body containing "authId" for the long token form.
                string authId = Text(anfrage, "authId");
                if (authId != null && z.Anmeldevorgaenge.Remove(authId))
                {
                    Benutzer b = z.BenutzerZuAnmeldename(name);
                    if (b != null && passwort != null && b.Passwort == passwort)
                    {
                        token = z.NeueSitzung(b);
                    }
                }
            }
            if (token == null)
            {
                await Json(c, new JObject { ["code"] = 401, ["reason"] = "Unauthorized", ["message"] = "Authentication Failed" }, StatusCodes.Status401Unauthorized);
                return;
            }
            await Json(c, new JObject { ["tokenId"] = token, ["successUrl"] = "/sso/console", ["realm"] = "/" });
        }

        private static Task SitzungPruefen(HttpContext c, Zustand z)
        {
            if (c.Request.Query["_action"] != "validate")
            {
                return Json(c, new JObject { ["code"] = 400, ["reason"] = "Bad Request", ["message"] = "Unbekannte Aktion" }, StatusCodes.Status400BadRequest);
            }
            lock (z.Sperre)
            {
                Benutzer b = z.BenutzerZuToken((string)c.Request.RouteValues["token"]);
                if (b == null)
                {
                    return Json(c, new JObject { ["valid"] = false });
                }
                return Json(c, new JObject { ["valid"] = true, ["uid"] = b.OpenId, ["realm"] = "/" });
            }
        }
        #endregion

        #region Chat-Service
        private static Benutzer BenutzerZuId(Zustand z, Benutzer ich, string userId)
        {
            if (userId == "current")
            {
                return ich;
            }
            return z.Benutzer.FirstOrDefault(b => b.UserId == userId) ?? z.BenutzerZuOpenId(userId);
        }

        /// <summary>
        /// The UserinfoDto with each custom field's value also as a top-level string (the profile
        /// page reads the answer as a dictionary by field name).
        /// </summary>
        private static Task BenutzerLesen(HttpContext c, Zustand z, Benutzer ich)
        {
            Benutzer b = BenutzerZuId(z, ich, (string)c.Request.RouteValues["userId"]);
            if (b == null)
            {
                return Fehler(c, StatusCodes.Status404NotFound, "Benutzer nicht gefunden.");
            }
            JObject info = z.UserinfoJson(b, Zustand.BasisAus(c.Request));
            foreach (Zusatzfeld feld in z.Zusatzfelder)
            {
                string wert;
                if (info[feld.Name] == null && b.Zusatzfelder.TryGetValue(feld.Name, out wert) && wert != null)
                {
                    info[feld.Name] = wert;
                }
            }
            return Json(c, info);
        }

        /// <summary>
        /// Takes the profile dictionary back (own profile, or any by an admin) and keeps the fields
        /// a user may change: image, phone numbers, address, position and the custom fields.
        /// </summary>
        private static async Task BenutzerSchreiben(HttpContext c, Zustand z, ChatSocket chatSocket, Benutzer ich)
        {
            JObject daten = await KoerperLesen(c) as JObject;
            Benutzer b;
            lock (z.Sperre)
            {
                b = BenutzerZuId(z, ich, (string)c.Request.RouteValues["userId"]);
            }
            if (b == null)
            {
                await Fehler(c, StatusCodes.Status404NotFound, "Benutzer nicht gefunden.");
                return;
            }
            if (b != ich && !ich.Admin)
            {
                await Fehler(c, StatusCodes.Status403Forbidden, "Sie dürfen nur Ihr eigenes Profil ändern.");
                return;
            }
            if (daten == null)
            {
                await Fehler(c, StatusCodes.Status400BadRequest, "Keine Daten erhalten.");
                return;
            }
            lock (z.Sperre)
            {
                foreach (JProperty p in daten.Properties())
                {
                    if (p.Value.Type != JTokenType.String && p.Value.Type != JTokenType.Null)
                    {
                        continue;
                    }
                    string wert = p.Value.Type == JTokenType.Null ? null : (string)p.Value;
                    switch (p.Name)
                    {
                        case "image":
                            if (!string.IsNullOrEmpty(wert))
                            {
                                b.Bild = z.MedienName(wert);
                            }
                            break;
                        case "phone": b.Telefon = wert; break;
                        case "mobile": b.Mobil = wert; break;
                        case "fax": b.Fax = wert; break;
                        case "position": b.Position = wert; break;
                        case "street": b.Strasse = wert; break;
                        case "zipcode": b.Plz = wert; break;
                        case "city": b.Ort = wert; break;
                        default:
                            if (z.Zusatzfelder.Any(f => f.Name == p.Name))
                            {
                                b.Zusatzfelder[p.Name] = wert ?? "";
                            }
                            break;
                    }
                }
            }
            chatSocket.BenutzerGeaendert(b);
            await Json(c, new JObject { ["error"] = false, ["message"] = "Die Benutzerdaten wurden gespeichert." });
        }

        /// <summary>
        /// Stores the "upfile" part and answers with its absolute URL in "id", which the app
        /// fetches and sends on in image fields.
        /// </summary>
        private static async Task Hochladen(HttpContext c, Zustand z)
        {
            if (!c.Request.HasFormContentType)
            {
                await Fehler(c, StatusCodes.Status400BadRequest, "multipart/form-data erwartet.");
                return;
            }
            IFormCollection form = await c.Request.ReadFormAsync();
            IFormFile datei = form.Files.GetFile("upfile") ?? form.Files.FirstOrDefault();
            if (datei == null || datei.Length == 0)
            {
                await Fehler(c, StatusCodes.Status400BadRequest, "Keine Datei erhalten.");
                return;
            }
            byte[] inhalt;
            using (var ziel = new MemoryStream())
            {
                await datei.CopyToAsync(ziel);
                inhalt = ziel.ToArray();
            }
            string name = z.Medien.Hochladen(inhalt, datei.FileName, datei.ContentType);
            await Json(c, new JObject { ["jsonrpc"] = "2.0", ["result"] = null, ["id"] = Zustand.BasisAus(c.Request) + "/media/" + name });
        }

        private static Task MedienLiefern(HttpContext c, Zustand z)
        {
            // width/height/crop in the query are accepted and ignored: the file is sent as stored.
            Medien.Datei datei = z.Medien.Holen((string)c.Request.RouteValues["name"]);
            if (datei == null)
            {
                return Fehler(c, StatusCodes.Status404NotFound, "Datei nicht gefunden.");
            }
            c.Response.StatusCode = StatusCodes.Status200OK;
            c.Response.ContentType = datei.Typ;
            c.Response.ContentLength = datei.Inhalt.Length;
            return c.Response.Body.WriteAsync(datei.Inhalt, 0, datei.Inhalt.Length);
        }

        private static async Task GeraetRegistrieren(HttpContext c, Zustand z, Benutzer ich)
        {
            JToken daten = await KoerperLesen(c);
            string deviceId = Text(daten, "deviceId");
            string openId = Text(daten, "openId");
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                await Fehler(c, StatusCodes.Status400BadRequest, "deviceId fehlt.");
                return;
            }
            if (openId != null && openId != ich.OpenId)
            {
                await Fehler(c, StatusCodes.Status403Forbidden, "Gerät kann nur für den angemeldeten Benutzer registriert werden.");
                return;
            }
            JObject eintrag;
            lock (z.Sperre)
            {
                JObject alt;
                string id = z.Geraete.TryGetValue(deviceId, out alt) ? (string)alt["id"] : Guid.NewGuid().ToString("N");
                eintrag = new JObject
                {
                    ["id"] = id,
                    ["deviceId"] = deviceId,
                    ["type"] = Text(daten, "type"),
                    ["appId"] = Text(daten, "appId"),
                    ["openId"] = ich.OpenId,
                };
                z.Geraete[deviceId] = eintrag;
            }
            await Json(c, eintrag);
        }

        /// <summary>Deletes one stored notification of the user, or all of them for "all".</summary>
        private static Task BenachrichtigungLoeschen(HttpContext c, Zustand z, Benutzer ich)
        {
            string id = (string)c.Request.RouteValues["id"];
            if (id == "all")
            {
                int anzahl = z.Benachrichtigungen.RemoveAll(b => b.Empfaenger == ich.OpenId);
                return Json(c, new JObject { ["error"] = false, ["deleted"] = anzahl });
            }
            int geloescht = z.Benachrichtigungen.RemoveAll(b => b.Empfaenger == ich.OpenId && b.Id == id);
            if (geloescht == 0)
            {
                return Fehler(c, StatusCodes.Status404NotFound, "Benachrichtigung nicht gefunden.");
            }
            return Json(c, new JObject { ["error"] = false, ["deleted"] = geloescht });
        }

        /// <summary>Organisation admins invite mail addresses that are not members yet.</summary>
        private static async Task Einladen(HttpContext c, Zustand z, Benutzer ich)
        {
            JToken daten = await KoerperLesen(c);
            if (!ich.Admin)
            {
                await Json(c, new JObject { ["error"] = true, ["message"] = "Nur Administratoren dürfen Einladungen versenden." });
                return;
            }
            var adressen = ((daten as JObject)?["mails"] as JArray ?? new JArray())
                .Select(t => ((string)t ?? "").Trim().ToLowerInvariant())
                .Where(a => a.Length > 0)
                .Distinct()
                .ToList();
            if (adressen.Count == 0)
            {
                await Json(c, new JObject { ["error"] = true, ["message"] = "Keine E-Mail-Adresse angegeben." });
                return;
            }
            string meldung = null;
            lock (z.Sperre)
            {
                foreach (string a in adressen)
                {
                    int at = a.IndexOf('@');
                    if (at <= 0 || a.IndexOf('.', at) < 0 || a.EndsWith(".") || a.Any(char.IsWhiteSpace))
                    {
                        meldung = "Ungültige E-Mail-Adresse: " + a;
                        break;
                    }
                    if (z.Kollegen(ich).Any(b => string.Equals(b.Mail, a, StringComparison.OrdinalIgnoreCase)))
                    {
                        meldung = a + " ist bereits Mitglied von " + ich.Organisation.Name + ".";
                        break;
                    }
                }
                if (meldung == null)
                {
                    foreach (string a in adressen.Where(a => !z.Einladungen.Contains(a)))
                    {
                        z.Einladungen.Add(a);
                    }
                }
            }
            if (meldung != null)
            {
                await Json(c, new JObject { ["error"] = true, ["message"] = meldung });
                return;
            }
            await Json(c, new JObject
            {
                ["error"] = false,
                ["message"] = adressen.Count == 1 ? "1 Einladung wurde versendet." : adressen.Count + " Einladungen wurden versendet.",
            });
        }

        private static Task ChatNachrichten(HttpContext c, Zustand z, Benutzer ich)
        {
            long chatId;
            Chat chat = long.TryParse((string)c.Request.RouteValues["chatId"], out chatId) ? z.ChatZuId(chatId) : null;
            if (chat == null)
            {
                return Fehler(c, StatusCodes.Status404NotFound, "Chat nicht gefunden.");
            }
            if (Zustand.TeilnehmerVon(chat, ich.OpenId) == null)
            {
                return Fehler(c, StatusCodes.Status403Forbidden, "Sie sind kein Teilnehmer dieses Chats.");
            }
            string basis = Zustand.BasisAus(c.Request);
            return Json(c, new JArray(z.SichtbareNachrichten(chat, ich.OpenId).Select(n => z.MessageJson(n, basis))));
        }

        private static Task Erreichbar(HttpContext c, bool erreichbar, string dienst)
        {
            if (!erreichbar)
            {
                return Json(c, new JObject { ["service"] = dienst, ["available"] = false }, StatusCodes.Status503ServiceUnavailable);
            }
            return Json(c, new JObject { ["service"] = dienst, ["available"] = true });
        }
        #endregion

        #region Widget- und News-Service
        /// <summary>
        /// Stores a comment and notifies the author and the earlier commenters (not the writer).
        /// </summary>
        private static async Task Kommentieren(HttpContext c, Zustand z, NotificationSocket notificationSocket, Benutzer ich)
        {
            JToken daten = await KoerperLesen(c);
            string newsId = Text(daten, "newsId");
            string text = Text(daten, "commentValue");
            Kommentar k;
            NewsEintrag n;
            lock (z.Sperre)
            {
                n = z.News.FirstOrDefault(x => x.Id == newsId);
                if (n == null || text == null)
                {
                    k = null;
                }
                else
                {
                    k = new Kommentar { Id = z.NeueKommentarId(), Autor = ich.OpenId, Text = text.Trim() };
                    n.Kommentare.Add(k);
                }
            }
            if (k == null)
            {
                await Json(c, new JObject { ["error"] = true, ["commentId"] = null, ["message"] = n == null ? "News nicht gefunden." : "Der Kommentar ist leer." },
                    n == null ? StatusCodes.Status404NotFound : StatusCodes.Status400BadRequest);
                return;
            }
            string[] empfaenger;
            lock (z.Sperre)
            {
                empfaenger = new[] { n.Autor }.Concat(n.Kommentare.Select(x => x.Autor)).Where(o => o != ich.OpenId && z.BenutzerZuOpenId(o) != null).Distinct().ToArray();
            }
            foreach (string openId in empfaenger)
            {
                var bn = new Benachrichtigung
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Empfaenger = openId,
                    Kopf = "Neuer Kommentar",
                    Text = ich.VollerName + " hat „" + n.Titel + "“ kommentiert: " + k.Text,
                    SummaryKey = n.Id,
                    Datum = Zustand.Jetzt(),
                    Typ = "news",
                    Kategorie = "news",
                };
                bn.Aktionen.Add(new Aktion
                {
                    Titel = "News öffnen",
                    Tooltip = "News öffnen",
                    Service = "openNews",
                    Daten = new JArray(new JObject { ["state"] = "comment", ["category_id"] = n.Kategorie?.Id, ["article_id"] = n.Id }),
                    Bild = ich.Bild,
                });
                notificationSocket.Zustellen(bn);
            }
            await Json(c, new JObject { ["error"] = false, ["commentId"] = k.Id });
        }

        private static Task Projektgruppe(HttpContext c, Zustand z)
        {
            string id = (string)c.Request.RouteValues["id"];
            Projektgruppe gruppe = z.Projektgruppen.FirstOrDefault(g => g.Id == id);
            if (gruppe == null)
            {
                return Json(c, new JArray(), StatusCodes.Status404NotFound);
            }
            string basis = Zustand.BasisAus(c.Request);
            return Json(c, new JArray(gruppe.Mitglieder
                .Select(m => new { m, b = z.BenutzerZuOpenId(m.OpenId) })
                .Where(x => x.b != null)
                .Select(x => new JObject { ["id"] = gruppe.Id + ":" + x.b.UserId, ["role"] = x.m.Rolle, ["user"] = z.UserJson(x.b, basis) })));
        }

        /// <summary>The web content behind a widget's url (shown in the app's web view).</summary>
        private static Task WidgetSeite(HttpContext c, Zustand z)
        {
            WidgetEintrag w;
            lock (z.Sperre)
            {
                w = z.Widgets.FirstOrDefault(x => x.Id == (string)c.Request.RouteValues["id"]);
            }
            if (w == null)
            {
                c.Response.StatusCode = StatusCodes.Status404NotFound;
                return Task.CompletedTask;
            }
            c.Response.ContentType = "text/html; charset=utf-8";
            return c.Response.WriteAsync("<!DOCTYPE html><html lang=\"de\"><head><meta charset=\"utf-8\"><title>" + WebUtility.HtmlEncode(w.Titel)
                + "</title></head><body><h1>" + WebUtility.HtmlEncode(w.Titel) + "</h1><p>" + WebUtility.HtmlEncode(w.Beschreibung) + "</p></body></html>", Encoding.UTF8);
        }
        #endregion

        #region Portal
        /// <summary>Adds the user of the body (fields as in data.json) to the organisation.</summary>
        private static async Task Aufnehmen(HttpContext c, Zustand z, NotificationSocket notificationSocket)
        {
            Benutzer b = (await KoerperLesen(c))?.ToObject<Benutzer>();
            bool neu;
            lock (z.Sperre)
            {
                neu = b?.OpenId != null && z.BenutzerZuOpenId(b.OpenId) == null;
                if (neu)
                {
                    notificationSocket.NutzerAufnehmen(b);
                }
            }
            if (!neu)
            {
                await Fehler(c, StatusCodes.Status400BadRequest, "openId fehlt oder ist schon vergeben.");
                return;
            }
            await Json(c, new JObject { ["error"] = false, ["message"] = b.VollerName + " aufgenommen." });
        }

        /// <summary>
        /// The user leaves the organisation: moved to the one the body names ({"name"}), or removed
        /// when it names none.
        /// </summary>
        private static async Task Verlassen(HttpContext c, Zustand z, NotificationSocket notificationSocket)
        {
            string organisation = Text(await KoerperLesen(c), "name");
            string openId = (string)c.Request.RouteValues["openId"];
            bool bekannt;
            lock (z.Sperre)
            {
                bekannt = z.BenutzerZuOpenId(openId) != null;
                if (bekannt)
                {
                    notificationSocket.NutzerWechselt(openId, organisation);
                }
            }
            if (!bekannt)
            {
                await Fehler(c, StatusCodes.Status404NotFound, "Benutzer nicht gefunden.");
                return;
            }
            await Json(c, new JObject { ["error"] = false, ["message"] = openId + (organisation == null ? " entfernt." : " wechselt zu " + organisation + ".") });
        }
        #endregion
    }
}
