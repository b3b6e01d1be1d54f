/*
 * Connects a device to a master over TCP on port 11001 and passes every line the master sends to
 * the WebSocketClient's message handler. ConnectToMaster opens the socket, starts a background
 * reader thread, sends a "localHello" with the device name, then reports the local projects at
 * once and again after two seconds. Messages are UTF-8 text, one per line in both directions. The
 * reader thread sends each received line, and its own end, back to the main thread through
 * ThreadSafeInvoker. A lazily created singleton survives scene loads.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace LocalNetworkService
{
    public class LocalRemoteClient : MonoBehaviour
    {
        private static LocalRemoteClient _instance;
        /// <summary>
        /// If no instance exists, a new persistent GameObject is created. AddComponent runs Awake
        /// at once, and Awake registers the instance.
        /// </summary>
        public static LocalRemoteClient Instance
        {
            get
            {
                if (_instance == null)
                {
                    GameObject go = new GameObject("LocalRemoteClient");
                    _instance = go.AddComponent<LocalRemoteClient>();
                    DontDestroyOnLoad(go);
                }
                return _instance;
            }
        }

        private const int Port = 11001;
        private TcpClient _client;
        private Thread _readThread;
        private bool _isRunning;

        public event Action OnConnected;
        public event Action OnDisconnected;
        
        /// <summary>
        /// Also false after Disconnect nulls the client; TcpClient.Connected reflects the socket
        /// state as of its last I/O.
        /// </summary>
        public bool IsConnected => _client != null && _client.Connected;

        private WebService.WebSocketClient _wsClient;

        void Awake()
        {
            // A second copy destroys its GameObject, so only the first instance stays.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);
            
            _wsClient = UnityEngine.Object.FindAnyObjectByType<WebService.WebSocketClient>();
        }

        /// <summary>
        /// Any earlier connection is closed first. The TcpClient constructor connects
        /// synchronously, so the caller waits until the connection succeeds or throws. The reader
        /// gets the local client variable, so each thread is tied to the connection it was started
        /// for.
        /// </summary>
        public void ConnectToMaster(string ip)
        {
            Disconnect();

            try
            {
                TcpClient client = new TcpClient(ip, Port);
                _client = client;
                _isRunning = true;
                _readThread = new Thread(() => ReadMessages(client));
                _readThread.IsBackground = true;
                _readThread.Start();

                // Send the "hello" handshake
                string deviceName = SystemInfo.deviceName;
                var helloMsg = new { type = "localHello", content = deviceName };
                SendLocalMessage(Newtonsoft.Json.JsonConvert.SerializeObject(helloMsg));

                ReportLocalProjects();
                // The second report after two seconds, sent only if still connected, repeats the
                // list in case local project data changed in the meantime.
                StartCoroutine(ReportProjectsDelayed(2f));
                OnConnected?.Invoke();
            }
            catch (Exception e)
            {
                Debug.LogError($"[LocalRemoteClient] Connection error: {e.Message}");
            }
        }

        /// <summary>
        /// Collects projectSrc values from project_config.json files on disk. An exception ends the
        /// scan but keeps the entries already found. Only if the disk yields nothing, the
        /// WebSocketClient's list is used instead, minus entries that are Downloading,
        /// OnlyStreaming or Unknown.
        /// </summary>
        private void ReportLocalProjects()
        {
            SaveSystem.ProjectLoader.EnsurePathsInitialized();
            var projects = new System.Collections.Generic.List<string>();

            try
            {
                var projectDirs = SaveSystem.ProjectLoader.GetProjectDirectories();
                foreach (string dir in projectDirs)
                {
                    string configPath = Path.Combine(dir, "project_config.json");
                    if (File.Exists(configPath))
                    {
                        var data = JsonUtility.FromJson<SaveSystem.ProjectData>(File.ReadAllText(configPath));
                        if (data != null && !string.IsNullOrEmpty(data.projectSrc))
                        {
                            projects.Add(data.projectSrc);
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[LocalRemoteClient] Could not enumerate local projects from disk: {ex.Message}");
            }

            if (projects.Count == 0 && _wsClient != null)
            {
                projects = _wsClient.projectListDatas
                    .Where(p => p.versionState != VersionState.Downloading && p.versionState != VersionState.OnlyStreaming && p.versionState != VersionState.Unknown)
                    .Select(p => p.projectSrc)
                    .Distinct()
                    .ToList();
            }

            var msg = new { type = "reportProjects", content = projects };
            SendLocalMessage(Newtonsoft.Json.JsonConvert.SerializeObject(msg));
        }

        private IEnumerator ReportProjectsDelayed(float delay)
        {
            yield return new WaitForSeconds(delay);
            if (IsConnected) ReportLocalProjects();
        }

        /// <summary>
        /// ReadLine blocks until a full line or end of stream; null (master closed) ends the loop.
        /// </summary>
        private void ReadMessages(TcpClient client)
        {
            try
            {
                using (NetworkStream stream = client.GetStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    while (_isRunning && client.Connected)
                    {
                        string msg = reader.ReadLine();
                        if (msg == null) break;

                        Utilities.ThreadSafeInvoker.ExecuteInMainThread(() => {
                            _wsClient.ProcessNetworkMessage(msg);
                        });
                    }
                }
            }
            catch (Exception e)
            {
                if (_isRunning) Debug.Log($"[LocalRemoteClient] Read stopped or error: {e.Message}");
            }
            finally
            {
                // Runs on the main thread and reports a disconnect only if this thread's client is
                // still the current one and still running. A thread from an older connection, or
                // one ended by Disconnect (which raises the event itself), stays silent.
                Utilities.ThreadSafeInvoker.ExecuteInMainThread(() => {
                    if (_isRunning && _client == client)
                    {
                        _isRunning = false;
                        OnDisconnected?.Invoke();
                    }
                });
            }
        }

        /// <summary>
        /// Sends are dropped silently when not connected. The appended newline is the message
        /// delimiter the reader side splits on. The write happens on the calling thread.
        /// </summary>
        public void SendLocalMessage(string message)
        {
            if (_client == null || !_client.Connected) return;

            try
            {
                byte[] buffer = Encoding.UTF8.GetBytes(message + "\n");
                _client.GetStream().Write(buffer, 0, buffer.Length);
            }
            catch (Exception e)
            {
                Debug.LogError($"[LocalRemoteClient] Send error: {e.Message}");
            }
        }

        /// <summary>
        /// Clearing _isRunning stops the read loop, and closing the client ends its blocking read.
        /// OnDisconnected fires only if a client existed.
        /// </summary>
        public void Disconnect()
        {
            _isRunning = false;
            if (_client != null)
            {
                _client.Close();
                _client = null;
                OnDisconnected?.Invoke();
            }
            _readThread = null;
        }

        void OnDestroy()
        {
            Disconnect();
        }
    }
}
