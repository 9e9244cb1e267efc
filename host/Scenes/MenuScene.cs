/*
 * Builds the main menu scene in code. Create makes a ScenePreAwake that lists the UI manager, a
 * camera and a post-processing volume, then a MenuController whose serialized fields are filled
 * through Build.Set and Build.SetList. Each private helper builds one part of the menu, either
 * under the shared canvas or, for the 3D buttons, under the controller's root, and hands what it
 * makes to that same controller. The call order in Create matters once: VersionMismatchWindow
 * collects the BoxColliders already under the root, so MainMenu has to run before it. Modal is
 * public and builds a UIModal on whatever canvas it is given.
 */
using FMODUnity;
using OccaSoftware.AutoExposure.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace Host
{
    // The main menu, loaded beside the bootstrap scene: its UIManager and settings, its camera and
    // post-processing, the setup screens (brightness, language), the microphone check of the title, the
    // 3D menu buttons and the saved games window with its slot prefab.
    public static class MenuScene
    {
        /// <summary>
        /// Public so other code can read the same keys. SaveWindow passes the array to the
        /// controller as its _lobbyTypeKeys list, so the controller sees the keys in this order.
        /// </summary>
        public static readonly string[] LobbyTypeKeys = { "MENU_LOBBY_PRIVATE", "MENU_LOBBY_FRIENDS", "MENU_LOBBY_PUBLIC" };

        public static void Create()
        {
            // GameUi.Manager also returns the canvas and the settings object through out
            // parameters. Every screen below is built under that canvas, and the settings object
            // is wired in at the end of Create.
            Component preAwake = Build.Script(Build.Object("ScenePreAwake"), "ScenePreAwake");
            InputActions.Manager();
            Component uiManager = GameUi.Manager(out GameObject canvas, out GameObject settings);
            Build.SetList(preAwake, "_managers", uiManager);

            // The MainMenu tag makes this the camera Camera.main returns. The same camera is
            // passed to the controller as _raycastCam, which the 3D buttons need because they have
            // only colliders and no UI graphic.
            GameObject camera = Build.Object("Main Camera", null, new Vector3(0f, 1.5f, -6f));
            camera.tag = "MainCamera";
            Camera cam = Build.Add<Camera>(camera);

            Volume volume = Build.Add<Volume>(Build.Object("PostProcess"));
            // The profile is created in memory rather than loaded from an asset. Its three
            // overrides (auto exposure, depth of field, colour adjustments) start at their default
            // values.
            VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.Add<AutoExposureOverride>();
            profile.Add<DepthOfField>();
            profile.Add<ColorAdjustments>();
            volume.profile = profile;

            GameObject root = Build.Object("MenuController");
            Component menu = Build.Script(root, "MenuController");
            Build.Set(menu, "_raycastCam", cam);
            Build.Set(menu, "_postProcessVolume", volume);
            Build.Set(menu, "_setupSkipKey", "Menu_SetupDone");
            // The three brightness ranges split 0 to 1 into adjacent bands that share their edges:
            // 0–0.2, 0.2–0.5 and 0.5–1. They pair with the Dark, Medium and Light images made in
            // Setup.
            Build.Set(menu, "_brightnessDarkRange", new Vector2(0f, 0.2f));
            Build.Set(menu, "_brightnessMediumRange", new Vector2(0.2f, 0.5f));
            Build.Set(menu, "_brightnessLightRange", new Vector2(0.5f, 1f));
            // All three curves are the same ease-in-out from (0,0) to (1,1). They start and end
            // slowly and pass through 0.5 at 0.5.
            Build.Set(menu, "_titleToMenuExposureCurve", AnimationCurve.EaseInOut(0f, 0f, 1f, 1f));
            Build.Set(menu, "_exposureCurve", AnimationCurve.EaseInOut(0f, 0f, 1f, 1f));
            Build.Set(menu, "_cameraPosCurve", AnimationCurve.EaseInOut(0f, 0f, 1f, 1f));
            Build.Set(menu, "_menuMusic", EventReference.Find("event:/Music/Menu"));
            Build.Set(menu, "_titleCompleteSound", EventReference.Find("event:/UI/TitleComplete"));
            Build.Set(menu, "_startGameAudioClip", EventReference.Find("event:/UI/StartGame"));
            Build.Set(menu, "_openSaveWindowAudioClip", EventReference.Find("event:/UI/OpenSaveWindow"));

            // Setup, Title and SaveWindow build under the canvas, and MainMenu builds under the
            // root. MainMenu has to come before VersionMismatchWindow, because that window
            // collects the root's colliders when it is built.
            Setup(menu, canvas);
            Title(menu, canvas);
            MainMenu(menu, root);
            SaveWindow(menu, canvas);
            Build.Set(menu, "_modal", Modal(canvas));
            VersionMismatchWindow(menu, canvas, root);
            Build.Set(menu, "_uiSettings", settings);
            // The close button is created as a child of the settings object, not of the menu
            // canvas.
            Build.Set(menu, "_uiSettingsCloseButton", Ui.Button("CloseSettings", settings));
        }

        // First start: brightness, then language, each confirmed with Continue.
        private static void Setup(Component menu, GameObject canvas)
        {
            GameObject setup = Ui.Fader("Setup", canvas);
            Build.Set(menu, "_setupFader", setup);
            Build.Set(menu, "_setupCanvasGroup", setup);

            GameObject brightness = Ui.Fader("BrightnessScreen", setup);
            // The slider is tied to the saved setting key "Settings_Brightness" and is given 50 as
            // its last argument.
            Build.Set(menu, "_brightnessSetting", Ui.SettingSlider("Brightness", brightness, "Settings_Brightness", 50));
            Build.Set(menu, "_brightnessDarkImage", Ui.Image("Dark", brightness));
            Build.Set(menu, "_brightnessMediumImage", Ui.Image("Medium", brightness));
            Build.Set(menu, "_brightnessLightImage", Ui.Image("Light", brightness));

            GameObject language = Ui.Fader("LanguageScreen", setup);
            Build.Set(menu, "_languageSetting", Ui.SettingDropdown("Language", language, "Settings_LanguageIndex"));

            Build.SetList(menu, "_setupScreens", brightness, language);
            // A single Continue button is made on the Setup fader itself and is shared by both
            // screens; no screen gets a button of its own.
            Build.Set(menu, "_setupContinueButton", Ui.Button("Continue", setup));
        }

        // The title and the microphone check: the key phrases light up as they are heard; Skip goes on.
        private static void Title(Component menu, GameObject canvas)
        {
            GameObject title = Ui.Fader("Title", canvas);
            Build.Set(menu, "_titleFader", title);
            Build.Set(menu, "_titleCanvasGroup", title);

            // The Voice fader is a sibling of Title under the canvas, not its child, so each one
            // fades on its own.
            GameObject voiceObject = Ui.Fader("Voice", canvas);
            Build.Set(menu, "_voiceFader", voiceObject);
            Build.Set(menu, "_voiceCanvasGroup", voiceObject);
            Build.Set(menu, "_microphoneSetting", Ui.SettingDropdownString("Microphone", voiceObject, "Settings_Microphone"));
            Build.Set(menu, "_noMicrophoneWarning", Ui.Text("NoMicrophone", voiceObject, "No microphone").gameObject);
            Build.Set(menu, "_voiceText", Ui.Text("VoiceText", voiceObject));
            Build.Set(menu, "_skipButton", Ui.Button("Skip", voiceObject));

            Build.Set(menu, "_menuInfoFader", Ui.Fader("MenuInfo", canvas));
        }

        // The 3D menu: Play, Offline, Options, Quit and the Back of the options, with the logo and candles.
        private static void MainMenu(Component menu, GameObject root)
        {
            // The button column sits 1 unit above the controller's root, and each button is offset
            // below it by its row.
            GameObject buttons = Build.Object("Buttons", root, new Vector3(0f, 1f, 0f));
            Build.Set(menu, "_buttonContainer", buttons.transform);
            Build.Set(menu, "_playUIButton3D", Button3D("Play", buttons, 0));
            Build.Set(menu, "_offlineUIButton3D", Button3D("Offline", buttons, 1));
            Build.Set(menu, "_optionsUIButton3D", Button3D("Options", buttons, 2));
            Build.Set(menu, "_quitUIButton3D", Button3D("Quit", buttons, 3));
            Build.Set(menu, "_backUIButton3D", Button3D("Back", buttons, 4));
            Build.Set(menu, "_buttonsAnim", Build.Add<Animator>(buttons));
            Build.Set(menu, "_logoAnim", Build.Add<Animator>(Build.Object("Logo", root, new Vector3(0f, 3f, 0f))));
            Build.SetList(menu, "_candleAnims",
                Build.Add<Animator>(Build.Object("CandleLeft", root, new Vector3(-2f, 1f, 0f))),
                Build.Add<Animator>(Build.Object("CandleRight", root, new Vector3(2f, 1f, 0f))));
        }

        private static Component Button3D(string name, GameObject parent, int row)
        {
            // Each row is 0.5 units lower than the one before. Play (row 0) sits at the column's
            // origin, Quit (row 3) at −1.5 and Back (row 4) at −2. The BoxCollider keeps its
            // default size and is what the raycast camera hits. The TextMeshPro label lives on the
            // Visual child.
            GameObject go = Build.Object(name, parent, new Vector3(0f, -0.5f * row, 0f));
            Build.Add<BoxCollider>(go);
            Component button = Build.Script(go, "UIButton3D");
            GameObject visual = Build.Object("Visual", go);
            Build.Set(button, "visual", visual.transform);
            Build.Set(button, "label", Build.Add<TextMeshPro>(visual));
            return button;
        }

        private static void SaveWindow(Component menu, GameObject canvas)
        {
            // StartGame's CanvasGroup covers the whole save window, which is a fader placed inside
            // it.
            GameObject start = Ui.Node("StartGame", canvas);
            Build.Set(menu, "_startGameCanvasGroup", Build.Add<CanvasGroup>(start));
            GameObject windowObject = Ui.Fader("SaveWindow", start);
            Build.Set(menu, "_saveWindowFader", windowObject);
            Build.Set(menu, "_savedGamesTitleText", Ui.Text("SavedGamesTitle", windowObject));
            Build.Set(menu, "_saveSlotsContainer", Ui.Node("SaveSlots", windowObject).transform);
            Build.Set(menu, "_saveSlotPrefab", SaveSlotPrefab());
            Build.Set(menu, "_saveWindowCloseButton", Ui.Button("CloseSaveWindow", windowObject));
            // The lobby-type dropdown gets an empty setting key, unlike the other dropdowns, and 1
            // as its last argument.
            Build.Set(menu, "_lobbyTypeSetting", Ui.SettingDropdown("LobbyType", windowObject, "", 1));
            Build.SetList(menu, "_lobbyTypeKeys", LobbyTypeKeys);
        }

        // One saved game: the slot button (named SaveSlot), its info or empty text, and the hold-to-delete fill.
        private static Component SaveSlotPrefab()
        {
            // The slot node is created with no parent, so it is not part of the canvas hierarchy.
            // The UISaveSlot component, not the GameObject, is returned and stored as
            // _saveSlotPrefab.
            GameObject prefab = Ui.Node("SaveSlot", null);
            Object.MarkAsPrefab(prefab);
            Build.Add<Image>(prefab);
            Button button = Build.Add<Button>(prefab);
            Component slot = Build.Script(prefab, "UISaveSlot");
            Build.Set(slot, "_button", button);
            GameObject info = Ui.Node("SaveInfo", prefab);
            Build.Set(slot, "_saveInfoObj", info);
            Build.Set(slot, "_emptySaveObj", Ui.Node("EmptySave", prefab));
            Build.Set(slot, "_uiFader", Ui.Fader("Highlight", prefab));
            Build.Set(slot, "_deleteFill", Ui.Image("DeleteFill", prefab));
            Build.Set(slot, "_deleteFillGroup", Build.Add<CanvasGroup>(Ui.Node("DeleteFillGroup", prefab)));
            Build.Set(slot, "_deleteControllerButton", ControllerButton("DeleteButton", prefab));
            Build.Set(slot, "_titleText", Ui.Text("Title", prefab));
            // The date, night, score and gold texts are children of SaveInfo, so they show or hide
            // together with _saveInfoObj. The title and the empty-slot text sit directly on the
            // slot.
            Build.Set(slot, "_dateText", Ui.Text("Date", info));
            Build.Set(slot, "_nightText", Ui.Text("Night", info));
            Build.Set(slot, "_scoreText", Ui.Text("Score", info));
            Build.Set(slot, "_goldText", Ui.Text("Gold", info));
            Build.Set(slot, "_emptySaveText", Ui.Text("EmptyText", prefab));
            Build.Set(slot, "_hoverEvent", EventReference.Find("event:/UI/Hover"));
            Build.Set(slot, "_deleteEvent", EventReference.Find("event:/UI/Delete"));
            Build.Set(slot, "_deleteProgressEvent", EventReference.Find("event:/UI/DeleteProgress"));
            return slot;
        }

        private static Component ControllerButton(string name, GameObject parent)
        {
            // The input icon sits under the Visual child, and the component receives both, so the
            // icon moves with the visual.
            GameObject go = Ui.Node(name, parent);
            Component button = Build.Script(go, "UIControllerButton");
            GameObject visual = Ui.Node("Visual", go);
            Build.Set(button, "inputIcon", Ui.InputIcon("Icon", visual));
            Build.Set(button, "visual", visual);
            return button;
        }

        // Told when the host runs another version: its message and OK; the 3D buttons stop taking the pointer meanwhile.
        private static void VersionMismatchWindow(Component menu, GameObject canvas, GameObject root)
        {
            GameObject window = Ui.Node("VersionMismatch", canvas);
            Build.Set(menu, "_versionMismatchWindow", window);
            Build.Set(menu, "_versionMismatchTitle", Ui.Text("Title", window));
            Build.Set(menu, "_versionMismatchText", Ui.Text("Message", window));
            Build.Set(menu, "_versionMismatchOkButton", Ui.TextButton("VersionMismatchOk", window));
            // Passing true includes inactive children. The list is a snapshot of the colliders
            // under the root at this moment, which here means the five 3D buttons; colliders added
            // later are not in it.
            Build.SetList(menu, "_collidersToDisable", root.GetComponentsInChildren<BoxCollider>(true));
        }

        public static Component Modal(GameObject canvas)
        {
            // The modal's CanvasGroup is added to the same node that holds the UIModal script.
            GameObject go = Ui.Node("Modal", canvas);
            Component modal = Build.Script(go, "UIModal");
            Build.Set(modal, "_canvasGroup", Build.Add<CanvasGroup>(go));
            Build.Set(modal, "_titleText", Ui.Text("Title", go));
            Build.Set(modal, "_messageText", Ui.Text("Message", go));
            GameObject buttons = Ui.Node("Buttons", go);
            Button prototype = Ui.TextButton("ModalButton", buttons);
            // The prototype button is deactivated as soon as it is made, so it does not show on
            // its own. It stays under the Buttons node, which is passed over as _buttonParent.
            prototype.gameObject.SetActive(false);
            Build.Set(modal, "_buttonPrototype", prototype.gameObject);
            Build.Set(modal, "_buttonParent", buttons.transform);
            return modal;
        }
    }
}
