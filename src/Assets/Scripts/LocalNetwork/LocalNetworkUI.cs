/*
 * Builds the master-side panel for local sessions and keeps it in sync with the connected clients.
 * In Awake it makes sure a LocalRemoteServer and a ThreadSafeInvoker exist, then generates every
 * widget in code: a client list, a project list and Start/Stop buttons. OnEnable starts the server
 * and discovery and hooks the button and client-change handlers. Whenever the client set changes,
 * both lists are rebuilt, and the project list shows only projects every client reports. Clicking
 * an entry stores its projectSrc, which Start then sends to all clients and to the local
 * WebSocketClient.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LocalNetworkService
{
    public class LocalNetworkUI : MonoBehaviour
    {
        /// <summary>
        /// Content RectTransforms of the two scroll views, filled by SetupUI through
        /// CreateScrollView's out parameter; entries are parented here.
        /// </summary>
        private RectTransform _clientListParent;
        private RectTransform _projectListParent;
        private Button _startButton;
        private Button _stopButton;

        [Header("Assets")]
        public Sprite startButtonSprite;
        public Sprite stopButtonSprite;
        public Sprite listBackgroundSprite;

        /// <summary>
        /// Rows currently shown, so each refresh can destroy them before rebuilding.
        /// </summary>
        private List<GameObject> _clientEntries = new List<GameObject>();
        private List<GameObject> _projectEntries = new List<GameObject>();
        /// <summary>
        /// Project metadata read from local project_config.json files, used to resolve display
        /// names when the WebSocketClient is absent or lacks an entry.
        /// </summary>
        private List<ProjectListData> _fallbackProjectData = new List<ProjectListData>();
        private LocalRemoteServer _server;
        private WebService.WebSocketClient _wsClient;

        private int _labelFontSize = 32;
        private int _buttonFontSize = 28;
        private int _projectFontSize = 28;
        private float _clientScrollHeight = 250f;
        private float _projectScrollHeight = 500f;
        private float _buttonPanelHeight = 100f;
        private float _projectEntryHeight = 80f;
        private float _mainSpacing = 20f;
        /// <summary>
        /// projectSrc of the last clicked entry, held apart from the entry objects; empty or null
        /// blocks OnStartClicked.
        /// </summary>
        private string _selectedProjectSrc;

        /// <summary>
        /// Runs before OnEnable, so the buttons exist when OnEnable attaches their listeners; the
        /// server component is reused if already on this object, otherwise added.
        /// </summary>
        void Awake()
        {
            _server = GetComponent<LocalRemoteServer>();
            if (_server == null)
            {
                _server = gameObject.AddComponent<LocalRemoteServer>();
            }

            if (Object.FindAnyObjectByType<Utilities.ThreadSafeInvoker>() == null)
            {
                new GameObject("ThreadSafeInvoker", typeof(Utilities.ThreadSafeInvoker));
            }

            SaveSystem.ProjectLoader.EnsurePathsInitialized();

            _wsClient = Object.FindAnyObjectByType<WebService.WebSocketClient>();
            SetupUI();
        }

        /// <summary>
        /// Destroy is deferred in play mode, so old children stay in the hierarchy until the end of
        /// the frame while the new ones are added. The root layout stacks label, client list,
        /// label, project list and button panel with 20 units of spacing and padding. Only the
        /// project list has flexibleHeight 1, so it alone takes leftover height.
        /// </summary>
        private void SetupUI()
        {
            // Clear previous content
            foreach (Transform child in transform)
            {
                if (Application.isPlaying) Destroy(child.gameObject);
                else DestroyImmediate(child.gameObject);
            }

            VerticalLayoutGroup mainLayout = gameObject.GetComponent<VerticalLayoutGroup>();
            if (mainLayout == null)
            {
                mainLayout = gameObject.AddComponent<VerticalLayoutGroup>();
            }
            mainLayout.childControlHeight = true;
            mainLayout.childControlWidth = true;
            mainLayout.childForceExpandHeight = false;
            mainLayout.childForceExpandWidth = true;
            mainLayout.spacing = _mainSpacing;
            mainLayout.padding = new RectOffset((int)_mainSpacing, (int)_mainSpacing, (int)_mainSpacing, (int)_mainSpacing);

            CreateLabel("Verbundene Clients:", _labelFontSize);
            GameObject clientListObj = CreateScrollView("ClientListScroll", out _clientListParent);
            LayoutElement clientListLayout = clientListObj.GetComponent<LayoutElement>();
            if (clientListLayout == null) clientListLayout = clientListObj.AddComponent<LayoutElement>();
            clientListLayout.preferredHeight = _clientScrollHeight;
            clientListLayout.flexibleHeight = 0;

            CreateLabel("Verfügbare Projekte (Schnittmenge):", _labelFontSize);
            GameObject projectListObj = CreateScrollView("ProjectListScroll", out _projectListParent);
            LayoutElement projectListLayout = projectListObj.GetComponent<LayoutElement>();
            if (projectListLayout == null) projectListLayout = projectListObj.AddComponent<LayoutElement>();
            projectListLayout.preferredHeight = _projectScrollHeight;
            projectListLayout.flexibleHeight = 1;

            GameObject btnPanel = new GameObject("ButtonPanel", typeof(RectTransform));
            btnPanel.transform.SetParent(transform, false);
            LayoutElement btnPanelLayout = btnPanel.AddComponent<LayoutElement>();
            btnPanelLayout.preferredHeight = _buttonPanelHeight;
            btnPanelLayout.flexibleHeight = 0;
            HorizontalLayoutGroup layoutGroup = btnPanel.AddComponent<HorizontalLayoutGroup>();
            layoutGroup.childControlWidth = true;
            layoutGroup.childForceExpandWidth = true;
            // Doubles the main spacing, giving 40 units between Start and Stop.
            layoutGroup.spacing = _mainSpacing * 2;

            _startButton = CreateButton(btnPanel.transform, "Projekt Starten", Color.white, startButtonSprite);
            _stopButton = CreateButton(btnPanel.transform, "Projekt Stoppen", Color.white, stopButtonSprite);
        }

        /// <summary>
        /// Label height is the font size plus 10, so a 32-point label gets a preferredHeight of 42.
        /// </summary>
        private void CreateLabel(string text, int fontSize)
        {
            GameObject labelObj = new GameObject("Label_" + text, typeof(RectTransform));
            labelObj.transform.SetParent(transform, false);
            TextMeshProUGUI tmp = labelObj.AddComponent<TextMeshProUGUI>();
            tmp.text = text;
            tmp.fontSize = fontSize;
            tmp.alignment = TextAlignmentOptions.Left;
            LayoutElement layout = labelObj.AddComponent<LayoutElement>();
            layout.preferredHeight = fontSize + 10;
            
            labelObj.AddComponent<UIColorTintUpdater>();
        }

        /// <summary>
        /// The viewport stretches over the whole scroll object and clips with RectMask2D. The
        /// content is anchored and pivoted at the top, and its ContentSizeFitter grows its height
        /// to fit its rows, so the ScrollRect can scroll once rows exceed the viewport. Scrolling
        /// is vertical only.
        /// </summary>
        private GameObject CreateScrollView(string name, out RectTransform content)
        {
            GameObject scrollObj = new GameObject(name, typeof(RectTransform));
            scrollObj.transform.SetParent(transform, false);
            ScrollRect scrollRect = scrollObj.AddComponent<ScrollRect>();
            Image bgImage = scrollObj.AddComponent<Image>();
            bgImage.sprite = listBackgroundSprite;
            bgImage.type = Image.Type.Sliced;
            bgImage.pixelsPerUnitMultiplier = 3.0f;
            bgImage.color = Color.white;

            // Without a background sprite, a translucent black fill (alpha 0.2) keeps the list
            // area visible.
            if (bgImage.sprite == null)
                bgImage.color = new Color(0, 0, 0, 0.2f);
            
            scrollObj.AddComponent<UIColorTintUpdater>();

            GameObject viewportObj = new GameObject("Viewport", typeof(RectTransform));
            viewportObj.transform.SetParent(scrollObj.transform, false);
            viewportObj.AddComponent<RectMask2D>();
            RectTransform viewportRect = viewportObj.GetComponent<RectTransform>();
            viewportRect.anchorMin = Vector2.zero;
            viewportRect.anchorMax = Vector2.one;
            viewportRect.sizeDelta = Vector2.zero;

            GameObject contentObj = new GameObject("Content", typeof(RectTransform));
            contentObj.transform.SetParent(viewportObj.transform, false);
            content = contentObj.GetComponent<RectTransform>();
            content.anchorMin = new Vector2(0, 1);
            content.anchorMax = new Vector2(1, 1);
            content.pivot = new Vector2(0.5f, 1);
            content.sizeDelta = Vector2.zero;

            VerticalLayoutGroup vlg = contentObj.AddComponent<VerticalLayoutGroup>();
            vlg.childControlHeight = true;
            vlg.childForceExpandHeight = false;
            vlg.childControlWidth = true;
            vlg.childForceExpandWidth = true;
            vlg.spacing = 5;
            vlg.padding = new RectOffset(5, 5, 5, 5);

            ContentSizeFitter csf = contentObj.AddComponent<ContentSizeFitter>();
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scrollRect.viewport = viewportRect;
            scrollRect.content = content;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;

            return scrollObj;
        }

        /// <summary>
        /// The text child stretches over the whole button. The tint updater is set to Accent.
        /// </summary>
        private Button CreateButton(Transform parent, string text, Color color, Sprite sprite = null)
        {
            GameObject btnObj = new GameObject("Button_" + text, typeof(RectTransform));
            btnObj.transform.SetParent(parent, false);
            Image img = btnObj.AddComponent<Image>();
            img.sprite = sprite;
            img.type = Image.Type.Sliced;
            img.pixelsPerUnitMultiplier = 3.0f;
            img.color = color;
            Button btn = btnObj.AddComponent<Button>();
            btnObj.AddComponent<UIColorTintUpdater>().tintType = UIColorTintUpdater.TintType.Accent;

            GameObject txtObj = new GameObject("Text", typeof(RectTransform));
            txtObj.transform.SetParent(btnObj.transform, false);
            TextMeshProUGUI txt = txtObj.AddComponent<TextMeshProUGUI>();
            txt.text = text;
            txt.fontSize = _buttonFontSize;
            txt.color = Color.white;
            txt.alignment = TextAlignmentOptions.Center;

            RectTransform txtRect = txtObj.GetComponent<RectTransform>();
            txtRect.anchorMin = Vector2.zero;
            txtRect.anchorMax = Vector2.one;
            txtRect.sizeDelta = Vector2.zero;

            return btn;
        }

        /// <summary>
        /// The server is started and discovery begins advertising as master before the first
        /// project refresh. RefreshProjectList here shows the list before any client event arrives.
        /// </summary>
        void OnEnable()
        {
            _server.OnClientsChanged += RefreshClientList;
            // Both handlers run on each client change. RefreshClientList also calls
            // RefreshProjectList itself, so the project list is rebuilt again afterwards.
            _server.OnClientsChanged += RefreshProjectList;
            _server.StartServer();

            // Start network discovery so clients can find this master
            LocalDiscovery discovery = GetComponent<LocalDiscovery>();
            if (discovery == null) discovery = gameObject.AddComponent<LocalDiscovery>();
            discovery.StartMaster();

            RefreshProjectList();

            if (_startButton != null) _startButton.onClick.AddListener(OnStartClicked);
            if (_stopButton != null) _stopButton.onClick.AddListener(OnStopClicked);
        }

        /// <summary>
        /// Unsubscribing before StopServer keeps the handlers from touching this UI during
        /// shutdown. Discovery is stopped only if the component exists.
        /// </summary>
        void OnDisable()
        {
            if (_server != null)
            {
                _server.OnClientsChanged -= RefreshClientList;
                _server.OnClientsChanged -= RefreshProjectList;
                _server.StopServer();
            }

            LocalDiscovery discovery = GetComponent<LocalDiscovery>();
            if (discovery != null) discovery.Stop();

            if (_startButton != null) _startButton.onClick.RemoveListener(OnStartClicked);
            if (_stopButton != null) _stopButton.onClick.RemoveListener(OnStopClicked);
        }

        /// <summary>
        /// Rebuilds one row per connected client showing "DeviceName (IP)". Rows are 43 units high
        /// (28 + 15) with 24-point text.
        /// </summary>
        private void RefreshClientList()
        {
            foreach (var entry in _clientEntries)
            {
                if (entry != null) Destroy(entry);
            }
            _clientEntries.Clear();

            var clients = _server.GetConnectedClients();
            foreach (var client in clients)
            {
                GameObject clientObj = new GameObject("ClientEntry", typeof(RectTransform));
                clientObj.transform.SetParent(_clientListParent, false);
                
                clientObj.AddComponent<UIColorTintUpdater>();
                
                LayoutElement layout = clientObj.AddComponent<LayoutElement>();
                layout.preferredHeight = _projectFontSize + 15;

                GameObject txtObj = new GameObject("Text", typeof(RectTransform));
                txtObj.transform.SetParent(clientObj.transform, false);
                TextMeshProUGUI txt = txtObj.AddComponent<TextMeshProUGUI>();
                txt.text = $"{client.DeviceName} ({client.IP})";
                txt.fontSize = _projectFontSize - 4;
                txt.alignment = TextAlignmentOptions.Left;
                RectTransform rect = txtObj.GetComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.sizeDelta = Vector2.zero;
                _clientEntries.Add(clientObj);
            }

            // Client changes alter the project intersection, so the project list is rebuilt as
            // well.
            RefreshProjectList();
        }

        /// <summary>
        /// Shows the intersection of all clients' AvailableProjects. For example, client A [a, b,
        /// c] and client B [b, c, d] give [b, c]. With no clients the list is empty, and a client
        /// reporting null counts as an empty list, which empties the result.
        /// </summary>
        public void RefreshProjectList()
        {
            foreach (var entry in _projectEntries)
            {
                if (entry != null) Destroy(entry);
            }
            _projectEntries.Clear();

            // Refreshes local metadata first so the name lookups below can find projects read from
            // disk.
            LoadLocalProjectsFallback();

            var clients = _server.GetConnectedClients();
            var commonProjects = new List<string>();
            if (clients.Count > 0)
            {
                IEnumerable<string> common = clients[0].AvailableProjects ?? new List<string>();
                for (int i = 1; i < clients.Count; i++)
                {
                    common = common.Intersect(clients[i].AvailableProjects ?? new List<string>());
                }
                commonProjects = common.Distinct().ToList();
            }

            foreach (var projectSrc in commonProjects)
            {
                // The raw projectSrc is the label unless the lookups below find a non-empty
                // project name.
                string projectName = projectSrc;
                
                ProjectListData pData = null;
                // The WebSocketClient list is checked first; the locally loaded fallback list is
                // checked only if no match is found there.
                if (_wsClient != null) pData = _wsClient.projectListDatas.FirstOrDefault(p => p.projectSrc == projectSrc);
                if (pData == null) pData = _fallbackProjectData.FirstOrDefault(p => p.projectSrc == projectSrc);
                
                if (pData != null && pData.projectData != null && !string.IsNullOrEmpty(pData.projectData.projectName))
                {
                    projectName = pData.projectData.projectName;
                }

                GameObject projObj = new GameObject("ProjectEntry", typeof(RectTransform));
                projObj.transform.SetParent(_projectListParent, false);
                var layout = projObj.AddComponent<LayoutElement>();
                layout.preferredHeight = _projectEntryHeight;
                Image img = projObj.AddComponent<Image>();
                img.color = new Color(1, 1, 1, 0.1f);
                Button btn = projObj.AddComponent<Button>();
                projObj.AddComponent<UIColorTintUpdater>().tintType = UIColorTintUpdater.TintType.Accent;

                GameObject txtObj = new GameObject("Text", typeof(RectTransform));
                txtObj.transform.SetParent(projObj.transform, false);
                TextMeshProUGUI txt = txtObj.AddComponent<TextMeshProUGUI>();
                txt.text = projectName;
                txt.fontSize = _projectFontSize;
                txt.alignment = TextAlignmentOptions.Left;
                RectTransform rect = txtObj.GetComponent<RectTransform>();
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                // With stretched anchors and a centred pivot, width shrinks by 10 and the shift of
                // 5 leaves a 10-unit left margin and none on the right.
                rect.sizeDelta = new Vector2(-10, 0);
                rect.anchoredPosition = new Vector2(5, 0);

                // The lambda captures this entry's projectSrc and Image. It dims every current
                // entry back to the default white at alpha 0.1, then marks the clicked one
                // translucent yellow.
                btn.onClick.AddListener(() => {
                    SelectProject(projectSrc);
                    foreach (var otherEntry in _projectEntries)
                    {
                        otherEntry.GetComponent<Image>().color = new Color(1, 1, 1, 0.1f);
                    }
                    img.color = new Color(1, 1, 0, 0.3f);
                });

                _projectEntries.Add(projObj);
            }
        }

        private void SelectProject(string src)
        {
            _selectedProjectSrc = src;
        }

        /// <summary>
        /// Reads each project directory's project_config.json. Each projectSrc is added at most
        /// once to the WebSocketClient list and at most once to the fallback list, so repeated
        /// refreshes do not duplicate entries.
        /// </summary>
        private void LoadLocalProjectsFallback()
        {
            SaveSystem.ProjectLoader.EnsurePathsInitialized();
            List<string> projectDirs = SaveSystem.ProjectLoader.GetProjectDirectories();

            foreach (string projectDir in projectDirs)
            {
                string configPath = System.IO.Path.Combine(projectDir, "project_config.json");
                if (System.IO.File.Exists(configPath))
                {
                    try
                    {
                        string jsonContent = System.IO.File.ReadAllText(configPath);
                        SaveSystem.ProjectData data = JsonUtility.FromJson<SaveSystem.ProjectData>(jsonContent);
                        
                        if (_wsClient != null && !_wsClient.projectListDatas.Any(p => p.projectSrc == data.projectSrc))
                            _wsClient.projectListDatas.Add(new ProjectListData(data.projectSrc, data, 4, VersionState.UpToDate, 0, "High"));

                        if (!_fallbackProjectData.Any(p => p.projectSrc == data.projectSrc))
                            _fallbackProjectData.Add(new ProjectListData(data.projectSrc, data, 4, VersionState.UpToDate, 0, "High"));
                    }
                    catch (System.Exception e) { Debug.LogError($"[LocalNetworkUI] Fallback load error: {e.Message}"); }
                }
            }
        }

        /// <summary>
        /// Wraps the selection in a {type: "startProject", content} JSON object with local access
        /// and High quality. It sends it to all clients and also feeds it to the local
        /// WebSocketClient, so the master runs the same start path.
        /// </summary>
        private void OnStartClicked()
        {
            if (string.IsNullOrEmpty(_selectedProjectSrc))
            {
                Debug.LogWarning("[LocalNetworkUI] No project selected");
                return;
            }

            var msgObj = new WebService.RemotePlayData {
                projectSrc = _selectedProjectSrc, accessType = "local", quality = "High",
                multiplayerOn = false, statisticsOn = false
            };
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(new
            {
                type = "startProject",
                content = msgObj
            });

            _server.BroadcastMessage(json);
            if (_wsClient != null) _wsClient.ProcessNetworkMessage(json);
        }

        /// <summary>
        /// Unlike start, the stop message is the bare string "stopProject", not a JSON object. It
        /// goes to the clients and the local WebSocketClient alike.
        /// </summary>
        private void OnStopClicked()
        {
            string json = "stopProject";
            _server.BroadcastMessage(json);
            if (_wsClient != null) _wsClient.ProcessNetworkMessage(json);
        }
    }
}
