/*
 * Accepts device connections on TCP port 11001 on a background thread and gives each connection a
 * reading thread of its own, which parses one JSON message per line. Every change to the client
 * list or to a client's fields goes through ThreadSafeInvoker as a queued action, so it lands only
 * when a ThreadSafeInvoker's Update runs on the main thread. A localHello message sets the device
 * name and reportProjects sets its project list. When a connection's reading ends, the connection
 * is closed and its client is removed. StopServer nulls _listener first, so the threads can tell
 * an expected shutdown error from a real one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LocalNetworkService
{
    // The master's end of LocalRemoteClient's protocol: one JSON object a line, {"type":..., "content":...}.
    public class LocalRemoteServer : MonoBehaviour
    {
        /// <summary>
        /// IP is set when the connection is accepted; DeviceName and AvailableProjects stay null
        /// until that device sends localHello and reportProjects.
        /// </summary>
        public class ConnectedClient
        {
            public string DeviceName;
            public string IP;
            public List<string> AvailableProjects;
            public TcpClient Connection;
        }

        private const int Port = 11001;
        private TcpListener _listener;
        private readonly List<ConnectedClient> _clients = new List<ConnectedClient>();

        // Raised on the main thread when a device connects, reports or disconnects.
        public event Action OnClientsChanged;

        public void StartServer()
        {
            _listener = new TcpListener(IPAddress.Any, Port);
            _listener.Start();
            Thread acceptThread = new Thread(AcceptClients);
            acceptThread.IsBackground = true;
            // The listener is handed to the thread as an argument, so the thread can later compare
            // its own listener with the current _listener.
            acceptThread.Start(_listener);
        }

        private void AcceptClients(object listener)
        {
            try
            {
                while (true)
                {
                    TcpClient connection = ((TcpListener)listener).AcceptTcpClient();
                    var client = new ConnectedClient
                    {
                        Connection = connection,
                        IP = ((IPEndPoint)connection.Client.RemoteEndPoint).Address.ToString()
                    };
                    // The client is added in a queued main-thread action, so it appears in
                    // _clients and the event fires only after the next frame, not here on the
                    // accept thread.
                    Utilities.ThreadSafeInvoker.ExecuteInMainThread(() => {
                        _clients.Add(client);
                        OnClientsChanged?.Invoke();
                    });
                    Thread readThread = new Thread(ReadMessages);
                    readThread.IsBackground = true;
                    readThread.Start(client);
                }
            }
            catch (Exception e)
            {
                // StopServer stops the listener, which makes AcceptTcpClient throw; by then
                // _listener is null or a newer listener, so that expected exception is not logged.
                if (_listener == listener) Debug.LogError($"[LocalRemoteServer] Accept error: {e.Message}");
            }
        }

        private void ReadMessages(object state)
        {
            var client = (ConnectedClient)state;
            try
            {
                using (StreamReader reader = new StreamReader(client.Connection.GetStream(), Encoding.UTF8))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // A line that is not a JSON object makes Parse throw, which ends the loop
                        // through the catch; the finally then drops this client.
                        JObject msg = JObject.Parse(line);
                        string type = (string)msg["type"];
                        JToken content = msg["content"];
                        Utilities.ThreadSafeInvoker.ExecuteInMainThread(() => {
                            // Any other type changes nothing, but OnClientsChanged is still
                            // raised.
                            if (type == "localHello") client.DeviceName = (string)content;
                            else if (type == "reportProjects") client.AvailableProjects = content.ToObject<List<string>>();
                            OnClientsChanged?.Invoke();
                        });
                    }
                }
            }
            catch (Exception e)
            {
                // After StopServer, _listener is null, so the error from a connection closed there
                // is not logged.
                if (_listener != null) Debug.Log($"[LocalRemoteServer] Read stopped or error: {e.Message}");
            }
            finally
            {
                client.Connection.Close();
                Utilities.ThreadSafeInvoker.ExecuteInMainThread(() => {
                    // Remove returns false when StopServer has already cleared the list, so no
                    // event is raised then.
                    if (_clients.Remove(client)) OnClientsChanged?.Invoke();
                });
            }
        }

        public List<ConnectedClient> GetConnectedClients()
        {
            // Returns a copy: callers may keep or change the list without touching _clients. The
            // ConnectedClient objects inside are the same ones the server uses.
            return new List<ConnectedClient>(_clients);
        }

        public void BroadcastMessage(string message)
        {
            // The newline ends the message for the device's line reader, so message must itself be
            // a single line.
            byte[] buffer = Encoding.UTF8.GetBytes(message + "\n");
            foreach (ConnectedClient client in _clients)
            {
                try
                {
                    // A failed write is logged and the loop goes on to the next client; the client
                    // is not removed here but by its reader's finally when the connection ends.
                    client.Connection.GetStream().Write(buffer, 0, buffer.Length);
                }
                catch (Exception e)
                {
                    Debug.LogError($"[LocalRemoteServer] Send error to {client.IP}: {e.Message}");
                }
            }
        }

        public void StopServer()
        {
            _listener?.Stop();
            _listener = null;
            // Closing each connection ends its reader thread; that thread's queued Remove then
            // finds nothing, because the list is cleared here.
            foreach (ConnectedClient client in _clients) client.Connection.Close();
            _clients.Clear();
        }
    }
}
