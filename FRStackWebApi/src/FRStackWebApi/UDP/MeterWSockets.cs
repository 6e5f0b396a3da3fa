/*
 * Keeps the set of open meter WebSocket clients and broadcasts text to them. AddSocket wraps each
 * socket together with the completion source its request awaits, adds it to the shared static list
 * and starts its receive loop. When the client closes, that loop removes it and completes the
 * source, which releases the request. SendMessageAsync copies the list under its lock and sends to
 * each copy outside the lock.
 */
namespace FRStackWebApi.UDP
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    using System.Net.WebSockets;
    using System.Threading;

    using Newtonsoft.Json;
    using FRStackWebApi.Models;

    public class MeterWSocket     // Meter WebSocket class
    {
        public MeterWSocket(WebSocket ws, TaskCompletionSource<object> tcs)
        {
            socket = ws;
            CompletionSource = tcs;
        }

        public WebSocket socket { get; set; }
		public TaskCompletionSource<object> CompletionSource { get; set; }

        /// <summary>
        /// Starts a background task that reads and discards incoming frames into one reused
        /// 4096-byte buffer until a close frame arrives, then answers with the same close status
        /// and description.
        /// </summary>
        public void runit()
        {
            Task.Run(async () =>
            {
                try
                {
                    var bufr = new byte[4096];
                    var recv = await socket.ReceiveAsync(new ArraySegment<byte>(bufr), CancellationToken.None);
                    while (recv.CloseStatus == null)
                    {
                        recv = await socket.ReceiveAsync(new ArraySegment<byte>(bufr), CancellationToken.None);
                    }

                    await socket.CloseAsync(recv.CloseStatus.Value, recv.CloseStatusDescription, CancellationToken.None);
                }
                finally
                {
                    // signal data fill task that the listen socket is finished...
                    lock (MeterWSockets.connected)
                    {
                        // The finally block also runs if a receive or close throws, so a failed
                        // client still leaves the list and its waiting request is released.
                        MeterWSockets.connected.Remove(this);
						// TrySetResult does not throw if the source has already been completed.
						CompletionSource.TrySetResult(1);
                    }
                }
            });
        }
    }
    public class MeterWSockets
    {
        /// <summary>
        /// Shared by all instances, and also the lock object for every read and write of the list.
        /// </summary>
        public static List<MeterWSocket> connected = new List<MeterWSocket>();

        // Check if connected clients exist...
        public static bool HasClients()
        {
            lock (connected)
            {
                return connected.Count > 0;
            }
        }
        // Add client to the waiting list...
        public static void AddSocket(WebSocket ws, TaskCompletionSource<object> tcs)
        {
            MeterWSocket mws = new MeterWSocket(ws, tcs);

            lock (connected)
            {
                connected.Add(mws);
            }

            // Started only after the Add, so a client that closes at once cannot be removed before
            // it has been added.
            mws.runit();     // start listen socket task.
        }

        // Send messages to connected clients...
        public static async Task SendMessageAsync(string msg)
        {
            // A null or empty message sends nothing.
            if (!string.IsNullOrEmpty(msg))
            {
                MeterWSocket[] clients = null;

                lock (connected)
                {
                    // The snapshot is taken under the lock so the awaited sends run without
                    // holding it, and clients may join or leave meanwhile.
                    clients =  connected.ToArray();
                }

                // Encoded once; every client gets the same bytes as one complete text frame. A
                // client whose send fails is passed over; its receive loop removes it.
                byte[] buf = UTF8Encoding.UTF8.GetBytes(msg);

                foreach (var s in clients)
                {
                    try
                    {
                        await s.socket.SendAsync(new ArraySegment<byte>(buf), WebSocketMessageType.Text, true, CancellationToken.None);
                    }
                    catch
                    {
                    }
                }
            }
        }
    }
}
