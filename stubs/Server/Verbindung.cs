// Stand-in for one websocket connection of the chat or notification server: text frames in,
// a queue of text frames out, and a close that ends the connection cleanly.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

namespace One.Server
{
    /// <summary>
    /// One open websocket. Sends go through a queue with a single writer, because a websocket
    /// allows one send at a time and replies, deliveries and pushes come from many threads.
    /// </summary>
    public class Verbindung
    {
        #region Felder
        private readonly WebSocket _socket;
        private readonly Channel<Ausgang> _ausgang = Channel.CreateUnbounded<Ausgang>(new UnboundedChannelOptions { SingleReader = true });
        private Task _schreiber;
        #endregion

        private class Ausgang
        {
            public string Text;
            public WebSocketCloseStatus? Schliessen;
            public string Grund;
        }

        #region Eigenschaften
        public string OpenId { get; }
        /// <summary>The session token of the handshake.</summary>
        public string Token { get; set; }
        /// <summary>Scheme and host of the handshake, for absolute media URLs in what is sent here.</summary>
        public string Basis { get; }
        /// <summary>The chat whose messages this client asked for last (it has that chat open).</summary>
        public long? OffenerChat { get; set; }
        #endregion

        public Verbindung(WebSocket socket, string openId, string basis)
        {
            _socket = socket;
            OpenId = openId;
            Basis = basis;
            _schreiber = SchreibenAsync();
        }

        /// <summary>
        /// Takes a websocket handshake with its session token (cookie). Returns the open connection of
        /// a signed-in user, or null when the request is no websocket (400) or the session is not
        /// valid. Such a socket is accepted and closed cleanly (1008) rather than refused: a refused
        /// handshake makes the app's client reconnect at once, over and over.
        /// </summary>
        public static async Task<Verbindung> OeffnenAsync(HttpContext context, Zustand zustand)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = StatusCodes.Status400BadRequest;
                return null;
            }
            WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
            Benutzer benutzer;
            string token;
            lock (zustand.Sperre)
            {
                token = zustand.SitzungAus(context.Request);
                benutzer = zustand.BenutzerZuToken(token);
            }
            var verbindung = new Verbindung(socket, benutzer?.OpenId, Zustand.BasisAus(context.Request)) { Token = token };
            if (benutzer == null)
            {
                verbindung.Schliessen(WebSocketCloseStatus.PolicyViolation, "Sitzung ungueltig");
                await verbindung.EmpfangenAsync();
                await verbindung.BeendenAsync();
                return null;
            }
            return verbindung;
        }

        public void Senden(string text)
        {
            _ausgang.Writer.TryWrite(new Ausgang { Text = text });
        }

        /// <summary>
        /// Sends a close frame after everything queued before it. A clean close keeps the app's
        /// clients from reconnecting in a loop.
        /// </summary>
        public void Schliessen(WebSocketCloseStatus status, string grund)
        {
            _ausgang.Writer.TryWrite(new Ausgang { Schliessen = status, Grund = grund });
        }

        private async Task SchreibenAsync()
        {
            try
            {
                await foreach (Ausgang a in _ausgang.Reader.ReadAllAsync())
                {
                    if (a.Schliessen != null)
                    {
                        if (_socket.State == WebSocketState.Open || _socket.State == WebSocketState.CloseReceived)
                        {
                            await _socket.CloseOutputAsync(a.Schliessen.Value, a.Grund, CancellationToken.None);
                        }
                        // The peer gets a moment to answer the close; after that the connection is dropped.
                        _ = Task.Delay(2000).ContinueWith(t =>
                        {
                            if (_socket.State != WebSocketState.Closed)
                            {
                                _socket.Abort();
                            }
                        });
                        return;
                    }
                    if (_socket.State != WebSocketState.Open)
                    {
                        continue;
                    }
                    byte[] daten = Encoding.UTF8.GetBytes(a.Text);
                    await _socket.SendAsync(new ArraySegment<byte>(daten), WebSocketMessageType.Text, true, CancellationToken.None);
                }
            }
            catch (Exception)
            {
                // A broken connection ends the writer; the reader notices it as well.
            }
        }

        /// <summary>
        /// Returns the next text message, or null once the peer closed or the connection broke.
        /// </summary>
        public async Task<string> EmpfangenAsync()
        {
            byte[] puffer = new byte[8192];
            using (var nachricht = new MemoryStream())
            {
                while (true)
                {
                    WebSocketReceiveResult ergebnis;
                    try
                    {
                        ergebnis = await _socket.ReceiveAsync(new ArraySegment<byte>(puffer), CancellationToken.None);
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                    if (ergebnis.MessageType == WebSocketMessageType.Close)
                    {
                        return null;
                    }
                    nachricht.Write(puffer, 0, ergebnis.Count);
                    if (ergebnis.EndOfMessage)
                    {
                        if (ergebnis.MessageType != WebSocketMessageType.Text)
                        {
                            nachricht.SetLength(0);
                            continue;
                        }
                        return Encoding.UTF8.GetString(nachricht.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Ends the connection after the reader stopped: answers the peer's close if it sent one,
        /// and waits for the writer.
        /// </summary>
        public async Task BeendenAsync()
        {
            Schliessen(WebSocketCloseStatus.NormalClosure, "");
            _ausgang.Writer.TryComplete();
            await _schreiber;
            if (_socket.State != WebSocketState.Closed && _socket.State != WebSocketState.Aborted)
            {
                _socket.Abort();
            }
        }
    }
}
