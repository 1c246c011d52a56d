// Stand-in for the notification websocket server (/notification-ws): pushes "notification" (stored
// per user until deleted over REST) and "statechanged" when a user comes online or goes offline.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace One.Server
{
    public class NotificationSocket
    {
        #region Felder
        private readonly Zustand _zustand;
        private readonly List<Verbindung> _verbindungen = new List<Verbindung>();
        #endregion

        public NotificationSocket(Zustand zustand)
        {
            _zustand = zustand;
        }

        /// <summary>
        /// Takes the handshake (session token in the iplanetDirectoryPro cookie), sends the user's
        /// stored notifications, then only listens: the app never sends on this socket.
        /// </summary>
        public async Task Annehmen(HttpContext context)
        {
            Verbindung verbindung = await Verbindung.OeffnenAsync(context, _zustand);
            if (verbindung == null)
            {
                return;
            }

            // The app's websocket client (websocket-sharp) hands a message that comes in while its
            // OnOpen runs on with delegate BeginInvoke, which .NET does not support: the message is
            // lost and the socket takes no more. So pushing waits a moment, until its OnOpen is over.
            await Task.Delay(200);
            lock (_zustand.Sperre)
            {
                _verbindungen.Add(verbindung);
                // The stored notifications not yet sent in this session. The app reconnects this
                // socket with the same cookie and keeps its list, so repeats would show twice.
                foreach (Benachrichtigung bn in _zustand.Benachrichtigungen.Where(b => b.Empfaenger == verbindung.OpenId).OrderBy(b => b.Datum))
                {
                    Senden(verbindung, bn);
                }
            }
            Verbunden(verbindung.OpenId);
            try
            {
                while (await verbindung.EmpfangenAsync() != null)
                {
                }
            }
            finally
            {
                lock (_zustand.Sperre)
                {
                    _verbindungen.Remove(verbindung);
                }
                Getrennt(verbindung.OpenId);
                await verbindung.BeendenAsync();
            }
        }

        public static string Umschlag(string ereignis, JToken daten)
        {
            return new JObject { ["event"] = ereignis, ["data"] = daten ?? new JObject() }.ToString(Formatting.None);
        }

        /// <summary>
        /// Stores a notification for its receiver and pushes it to the receiver's open
        /// notification sockets.
        /// </summary>
        public void Zustellen(Benachrichtigung bn)
        {
            lock (_zustand.Sperre)
            {
                _zustand.Benachrichtigungen.Add(bn);
                foreach (Verbindung v in _verbindungen.Where(v => v.OpenId == bn.Empfaenger))
                {
                    Senden(v, bn);
                }
            }
        }

        private void Senden(Verbindung v, Benachrichtigung bn)
        {
            HashSet<string> gesendet;
            if (!_zustand.Zugestellt.TryGetValue(v.Token, out gesendet))
            {
                gesendet = new HashSet<string>();
                _zustand.Zugestellt[v.Token] = gesendet;
            }
            if (gesendet.Add(bn.Id))
            {
                v.Senden(Umschlag("notification", _zustand.BenachrichtigungJson(bn, v.Basis)));
            }
        }

        #region Online-Status
        /// <summary>
        /// Counts a new connection (of either websocket); the first one makes the user online.
        /// </summary>
        public void Verbunden(string openId)
        {
            lock (_zustand.Sperre)
            {
                bool warOnline = _zustand.IstOnline(openId);
                int zahl;
                _zustand.Verbindungszahl.TryGetValue(openId, out zahl);
                _zustand.Verbindungszahl[openId] = zahl + 1;
                _zustand.LetzteAktivitaet[openId] = Zustand.Jetzt();
                if (!warOnline)
                {
                    StatusMelden(openId, "online");
                }
            }
        }

        /// <summary>Counts a closed connection; the last one makes the user offline.</summary>
        public void Getrennt(string openId)
        {
            lock (_zustand.Sperre)
            {
                int zahl;
                _zustand.Verbindungszahl.TryGetValue(openId, out zahl);
                _zustand.Verbindungszahl[openId] = Math.Max(0, zahl - 1);
                _zustand.LetzteAktivitaet[openId] = Zustand.Jetzt();
                if (!_zustand.IstOnline(openId))
                {
                    StatusMelden(openId, "offline");
                }
            }
        }

        /// <summary>Tells everyone else who is connected (UserStatusDto).</summary>
        private void StatusMelden(string openId, string status)
        {
            var daten = new JObject
            {
                ["openId"] = openId,
                ["state"] = status,
                ["lastActivity"] = _zustand.LetzteAktivitaet[openId],
            };
            string text = Umschlag("statechanged", daten);
            foreach (Verbindung v in _verbindungen.Where(v => v.OpenId != openId))
            {
                v.Senden(text);
            }
        }
        #endregion

        #region Organisation
        /// <summary>
        /// A user joins the organisation (done in the portal, not in the app): from now on the user
        /// is known, and everyone connected of that organisation hears it (UserDto).
        /// </summary>
        public void NutzerAufnehmen(Benutzer b)
        {
            lock (_zustand.Sperre)
            {
                b.Organisation = b.Organisation ?? _zustand.Organisation;
                _zustand.Benutzer.Add(b);
                Melden("addorganisationuser", b);
            }
        }

        /// <summary>
        /// A user moves to another organisation, or with none is removed (done in the portal): the
        /// others of the old organisation hear that the user left, those of the new one that the
        /// user joined, the user hears the new organisation, or none (UserDto).
        /// </summary>
        public void NutzerWechselt(string openId, string neueOrganisation)
        {
            lock (_zustand.Sperre)
            {
                Benutzer b = _zustand.BenutzerZuOpenId(openId);
                Melden("removeorganisationuser", b);
                if (neueOrganisation == null)
                {
                    _zustand.Benutzer.Remove(b);
                }
                else
                {
                    b.Organisation = _zustand.OrganisationNamens(neueOrganisation);
                    Melden("addorganisationuser", b);
                }
                foreach (Verbindung v in _verbindungen.Where(v => v.OpenId == openId))
                {
                    JObject user = _zustand.UserJson(b, v.Basis);
                    if (neueOrganisation == null)
                    {
                        user["organisation"] = null;
                    }
                    v.Senden(Umschlag("organisationchanged", user));
                }
            }
        }

        /// <summary>Tells the others connected of the user's organisation about the user (UserDto).</summary>
        private void Melden(string ereignis, Benutzer b)
        {
            foreach (Verbindung v in _verbindungen.Where(v => v.OpenId != b.OpenId && _zustand.BenutzerZuOpenId(v.OpenId)?.Organisation == b.Organisation))
            {
                v.Senden(Umschlag(ereignis, _zustand.UserJson(b, v.Basis)));
            }
        }
        #endregion

        /// <summary>Closes every connection cleanly (server stop), so the app does not reconnect.</summary>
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
    }
}
