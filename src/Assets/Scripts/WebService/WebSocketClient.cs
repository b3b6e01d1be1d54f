/*
 * Holds the device's project list and the project it is playing, and carries out the master's
 * orders. ProcessNetworkMessage parses the message as JSON; text that fails to parse is treated as
 * a bare type word.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace WebService
{
    public class WebSocketClient : MonoBehaviour
    {
        public List<ProjectListData> projectListDatas = new List<ProjectListData>();
        public RemotePlayData runningProject;

        // Carries out an order: {"type":"startProject","content":<RemotePlayData>}, or stopProject as a bare word or {"type":"stopProject"}.
        public void ProcessNetworkMessage(string message)
        {
            JObject json = null;
            try { json = JObject.Parse(message); }
            catch (JsonReaderException) { }
            // Example: "stopProject" fails to parse and becomes the type itself, while
            // {"type":"dance"} gives "dance", which reaches the default case. A missing type gives
            // null, which also falls to default.
            string type = json != null ? (string)json["type"] : message;

            switch (type)
            {
                // A startProject whose content is missing or not an object falls to the default
                // case and leaves runningProject unchanged.
                case "startProject" when json?.GetValue("content") is JObject content:
                    runningProject = content.ToObject<RemotePlayData>();
                    Debug.Log($"[WebSocketClient] Starting project {runningProject.projectSrc}");
                    break;
                case "stopProject":
                    Debug.Log($"[WebSocketClient] Stopping project {runningProject?.projectSrc}");
                    runningProject = null;
                    break;
                default:
                    Debug.LogWarning($"[WebSocketClient] Unknown message: {message}");
                    break;
            }
        }
    }
}
