/*
 * Lobby-style panel for starting, stopping and monitoring a Mirror session run by the
 * YapNetworkManager fetched from the Service registry. Awake subscribes to the manager's start,
 * stop and connection events, builds every action button once and hides the main panel. Initialise
 * must follow to bind the manager and copy its name, address and port into the input fields. Edits
 * in those fields write straight back to the manager or the port transport. RefreshUI picks one of
 * three sub-panels and the matching buttons from the live NetworkClient and NetworkServer state
 * whenever an event fires or the panel is shown.
 */
using System.Collections.Generic;
using FMODUnity;
using UnityEngine;
using UnityEngine.SceneManagement;
using Mirror;
using TMPro;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Steamworks;

namespace ZALVIFEN {
	public class UINetwork : MonoBehaviour {
		/// <summary>
		/// Null until Initialise finds the manager; RefreshUI does nothing while it is missing.
		/// </summary>
		private YapNetworkManager networkManager;

		[Header("UI Prefabs")]
		[SerializeField] private Button buttonPrefab; // Prefab for main action buttons (Host, Server, Client, Stop, etc.)

		[Header("Main Panel")]
		[SerializeField] private GameObject mainPanel;

		[Header("Start Panel")]
		[SerializeField] private GameObject startPanel;
		[SerializeField] private TMP_InputField playerNameInputField;
		[SerializeField] private TMP_InputField networkAddressInputField;
		[SerializeField] private TMP_InputField portInputField;
		[SerializeField] private Transform startPanelActionsContainer;

		[Header("Status Panel")]
		[SerializeField] private GameObject statusPanel;
		[SerializeField] private TMP_Text statusText;
		[SerializeField] private Transform statusPanelActionsContainer;

		[Header("Connecting Panel")]
		[SerializeField] private GameObject connectingPanel;
		[SerializeField] private TMP_Text connectingStatusText;
		[SerializeField] private Transform connectingPanelActionsContainer;

		/// <summary>
		/// Set only when the active transport is a PortTransport; otherwise the port field is
		/// hidden and port edits are ignored.
		/// </summary>
		private PortTransport _portTransport;

		private Button _hostButtonInstance;
		private Button _serverButtonInstance;
		private Button _clientButtonInstance;

		private Button _stopHostButtonInstance;
		/// <summary>
		/// Two separate Stop Client buttons exist so the host layout and the plain client layout
		/// can be toggled independently, though both call StopClient.
		/// </summary>
		private Button _stopClientInHostButtonInstance;
		private Button _stopServerButtonInstance;
		private Button _stopPureClientButtonInstance;
		private Button _clientReadyButtonInstance;

		private Button _cancelConnectionButtonInstance;

		// Stores all buttons created by this script
		private List<Button> _allManagedButtons = new List<Button>();

		/// <summary>
		/// Optional overrides set through SetActions; when one is null the click handler falls back
		/// to the manager's own StartHost, StartServer or StartClient.
		/// </summary>
		private System.Action _onHostAction;
		private System.Action _onServerAction;
		private System.Action<string> _onClientAction;

		// Lets the caller override the default button actions
		public void SetActions(System.Action onHost, System.Action onServer, System.Action<string> onClient) {
			_onHostAction = onHost;
			_onServerAction = onServer;
			_onClientAction = onClient;
		}

		public void Initialise() {
			// If no manager is registered, DestroyImmediate removes only this component; its
			// GameObject and panels stay in the scene.
			if (!Service.Get<YapNetworkManager>(out networkManager)) {
				Debug.LogWarning("[UINetwork] NetworkManager not found, destroying self");
				DestroyImmediate(this);
				return;
			}

			_portTransport = networkManager.transport as PortTransport;

			playerNameInputField.text = networkManager.playerName;
			networkAddressInputField.text = networkManager.networkAddress;
			if (_portTransport != null) {
				portInputField.text = _portTransport.Port.ToString();
			}

			// The panel is activated before RefreshUI because RefreshUI returns early while the
			// main panel is inactive.
			mainPanel.gameObject.SetActive(true);

			RefreshUI();
		}

		private void Awake() {
			YapNetworkManager.OnClientStartedAction += HandleNetworkEvent;
			YapNetworkManager.OnClientStoppedAction += HandleNetworkEvent;
			YapNetworkManager.OnClientConnectedToServerAction += HandleClientConnectionEvent;
			YapNetworkManager.OnClientDisconnectedAction += HandleClientConnectionEvent;
			YapNetworkManager.OnServerStartedAction += HandleNetworkEvent;
			YapNetworkManager.OnServerStoppedAction += HandleNetworkEvent;
			YapNetworkManager.OnHostStartedAction += HandleNetworkEvent;
			YapNetworkManager.OnHostStoppedAction += HandleNetworkEvent;

			playerNameInputField.onValueChanged.AddListener(SetPlayerName);
			networkAddressInputField.onValueChanged.AddListener(SetNetworkAddress);
			portInputField.onValueChanged.AddListener(SetPort);

			// Buttons are created once here and afterwards only shown or hidden, so their
			// listeners are never added twice.
			InstantiateAllButtons();

			// The panel stays hidden until Initialise or ShowPanel(true) brings it up.
			mainPanel.gameObject.SetActive(false);
		}

		private void OnDestroy() {
			playerNameInputField.onValueChanged.RemoveAllListeners();
			networkAddressInputField.onValueChanged.RemoveAllListeners();
			portInputField.onValueChanged.RemoveAllListeners();

			YapNetworkManager.OnClientStartedAction -= HandleNetworkEvent;
			YapNetworkManager.OnClientStoppedAction -= HandleNetworkEvent;
			YapNetworkManager.OnClientConnectedToServerAction -= HandleClientConnectionEvent;
			YapNetworkManager.OnClientDisconnectedAction -= HandleClientConnectionEvent;
			YapNetworkManager.OnServerStartedAction -= HandleNetworkEvent;
			YapNetworkManager.OnServerStoppedAction -= HandleNetworkEvent;
			YapNetworkManager.OnHostStartedAction -= HandleNetworkEvent;
			YapNetworkManager.OnHostStoppedAction -= HandleNetworkEvent;
		}

		private void HandleNetworkEvent() {
			RefreshUI();
		}

		/// <summary>
		/// The connection argument is not used; any connect or disconnect triggers a full refresh.
		/// </summary>
		private void HandleClientConnectionEvent(NetworkConnectionToServer conn) {
			RefreshUI();
		}

		/// <summary>
		/// Instantiates a single network button and configures its label and action.
		/// </summary>
		/// <param name="parent">The container for the button.</param>
		/// <param name="text">The text to display on the button.</param>
		/// <param name="onClickAction">The method to call when clicked.</param>
		/// <returns>The newly created Button instance.</returns>
		private Button InstantiateAndConfigureButton(Transform parent, string text, System.Action onClickAction) {
			// Returns null when no prefab is assigned, and the field that receives the result then
			// stays null.
			if (buttonPrefab == null) {
				Debug.LogError("Button Prefab is not assigned in UINetwork.");
				return null;
			}

			Button buttonInstance = Instantiate(buttonPrefab, parent);

			// Configure Text
			TMP_Text buttonTextElement = buttonInstance.GetComponentInChildren<TMP_Text>();
			// The null-conditional lets a prefab without a TMP_Text child still produce a working,
			// unlabeled button.
			buttonTextElement?.SetText(text);

			// Attach Listener
			buttonInstance.onClick.AddListener(() => onClickAction?.Invoke());

			// Registered here so RefreshUI can hide every created button in one pass before it
			// shows the ones the current state needs.
			_allManagedButtons.Add(buttonInstance);

			return buttonInstance;
		}

		/// <summary>
		/// Instantiates all network buttons and assigns their listeners once at Awake.
		/// </summary>
		private void InstantiateAllButtons() {
			// Start Panel
			_hostButtonInstance = InstantiateAndConfigureButton(startPanelActionsContainer, "Host", OnClickHost);
			_serverButtonInstance = InstantiateAndConfigureButton(startPanelActionsContainer, "Server", OnClickServer);
			_clientButtonInstance = InstantiateAndConfigureButton(startPanelActionsContainer, "Client", OnClickClient);

			// Status Panel (Actions are reused/shared between running modes)
			_stopHostButtonInstance = InstantiateAndConfigureButton(statusPanelActionsContainer, "Stop Host", OnClickStopHost);
			_stopClientInHostButtonInstance = InstantiateAndConfigureButton(statusPanelActionsContainer, "Stop Client", OnClickStopClient);
			_stopServerButtonInstance = InstantiateAndConfigureButton(statusPanelActionsContainer, "Stop Server", OnClickStopServer);
			_stopPureClientButtonInstance = InstantiateAndConfigureButton(statusPanelActionsContainer, "Stop Client", OnClickStopClient);

			_clientReadyButtonInstance = InstantiateAndConfigureButton(statusPanelActionsContainer, "Client Ready", OnClickClientReady);

			// Connecting Panel
			_cancelConnectionButtonInstance = InstantiateAndConfigureButton(connectingPanelActionsContainer, "Cancel Connection Attempt", OnClickCancelConnection);
		}


		// --- UI Setter Listeners ---
		private void SetPlayerName(string name) {
			networkManager.playerName = name;
		}

		private void SetNetworkAddress(string address) {
			networkManager.networkAddress = address;
		}

		private void SetPort(string portString) {
			// TryParse rejects empty text, non-numbers and values outside 0 to 65535, such as
			// "70000", and the previous port is then kept.
			if (_portTransport != null && ushort.TryParse(portString, out ushort port)) {
				_portTransport.Port = port;
			}
		}


		// --- UI Update and Button Action Logic ---
		public void RefreshUI() {

			// Calls SetActive only when the state actually differs, which avoids needless disable
			// and enable cycles when every button is first hidden and then shown again.
			void SetActiveIfChanged(GameObject obj, bool state) {
				if (obj.activeSelf != state) obj.SetActive(state);
			}

			void SetButtonActiveIfChanged(Button btn, bool state) {
				if (btn.gameObject.activeSelf != state) btn.gameObject.SetActive(state);
			}

			// Does no work while the panel is hidden; ShowPanel(true) and Initialise refresh it
			// once it becomes visible.
			if (mainPanel == null || !mainPanel.activeSelf) return;

			// Safety check for the network manager
			if (networkManager == null) {
				return;
			}

			// Read again on each refresh so the port field follows whatever transport the manager
			// currently holds.
			_portTransport = networkManager.transport as PortTransport;

			// 1. Hide all managed buttons initially
			foreach (Button btn in _allManagedButtons) {
				SetButtonActiveIfChanged(btn, false);
			}

			// 2. Hide all primary panels
			SetActiveIfChanged(startPanel, false);
			SetActiveIfChanged(statusPanel, false);
			SetActiveIfChanged(connectingPanel, false);

			// 3. Determine and show the appropriate panel and buttons
			if (!NetworkClient.active && !NetworkServer.active) {
				// IDLE / START PANEL
				SetActiveIfChanged(startPanel, true);
				SetButtonActiveIfChanged(_hostButtonInstance, true);
				SetButtonActiveIfChanged(_serverButtonInstance, true);
				SetButtonActiveIfChanged(_clientButtonInstance, true);

				if (portInputField != null) {
					bool show = _portTransport != null;
					SetActiveIfChanged(portInputField.gameObject, show);
				}

			} else if (NetworkClient.active && !NetworkClient.isConnected && !NetworkServer.active) {
				// CONNECTING PANEL (Client attempting to connect, but client hasn't connected yet)
				SetActiveIfChanged(connectingPanel, true);
				// The address comes from the manager, which the address field keeps up to date as
				// the user types.
				connectingStatusText.text = $"Connecting to {networkManager.networkAddress}..";

				// Show cancel button
				SetButtonActiveIfChanged(_cancelConnectionButtonInstance, true);

			} else {
				// RUNNING PANEL (Host, Server, or Client successfully connected)
				SetActiveIfChanged(statusPanel, true);

				// Both server and client active means host mode, and this test must come first
				// because a host would otherwise match the server-only branch; a connected client
				// with no server reaches the third branch.
				if (NetworkServer.active && NetworkClient.active) {
					// Host
					statusText.text = $"<b>Host</b>: running via {Transport.active.GetType().Name}";

					SetButtonActiveIfChanged(_stopHostButtonInstance, true);
					SetButtonActiveIfChanged(_stopClientInHostButtonInstance, true);

				} else if (NetworkServer.active) {
					// Server
					statusText.text = $"<b>Server</b>: running via {Transport.active.GetType().Name}";

					SetButtonActiveIfChanged(_stopServerButtonInstance, true);

				} else if (NetworkClient.isConnected) {
					// Client
					statusText.text = $"<b>Client</b>: connected to {networkManager.networkAddress} via {Transport.active.GetType().Name}";

					SetButtonActiveIfChanged(_stopPureClientButtonInstance, true);
				}

				// Checked separately from the mode above: for example, a host whose local client
				// is connected but not yet ready and has no player also gets Client Ready next to
				// its stop buttons.
				if (NetworkClient.isConnected && !NetworkClient.ready
					&& NetworkClient.localPlayer == null) {
					SetButtonActiveIfChanged(_clientReadyButtonInstance, true);
				}
			}
		}

		// --- Button Action Handlers ---
		private void OnClickHost() {
			if (_onHostAction != null) _onHostAction();
			else networkManager.StartHost();
		}

		private void OnClickServer() {
			if (_onServerAction != null) _onServerAction();
			else networkManager.StartServer();
		}

		private void OnClickClient() {
			// The override receives the address stored on the manager rather than reading the
			// input field.
			if (_onClientAction != null) _onClientAction(networkManager.networkAddress);
			else networkManager.StartClient();
		}

		private void OnClickClientReady() {
			// Marks the connection ready, then asks for a player only if none exists; RefreshUI is
			// called directly because becoming ready raises none of the subscribed events.
			NetworkClient.Ready();
			if (NetworkClient.localPlayer == null) {
				NetworkClient.AddPlayer();
			}
			RefreshUI();
		}

		private void OnClickStopHost() {
			networkManager.StopHost();
		}

		private void OnClickStopClient() {
			networkManager.StopClient();
		}

		private void OnClickStopServer() {
			networkManager.StopServer();
		}

		/// <summary>
		/// Cancelling a pending attempt is handled by stopping the client.
		/// </summary>
		private void OnClickCancelConnection() {
			networkManager.StopClient();
		}

		public void ShowPanel(bool show) {
			if (mainPanel == null) return;
			mainPanel.SetActive(show);
			// Refreshes only on show, because RefreshUI ignores calls while the panel is inactive.
			if (show) RefreshUI();
		}
	}
}
