using System;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Host
{
    // The UI of a scene: UIManager with its canvas, the settings and the costume library the player
    // colours come from; in the game scene also the in-game panels (UIGame and what it shows, the chat,
    // the tooltip).
    public static class GameUi
    {
        private static ScriptableObject _costumes;

        public static Component Manager(out GameObject canvas, out GameObject settings)
        {
            GameObject root = Build.Object("UIManager");
            Component uiManager = Build.Script(root, "UIManager");
            canvas = Ui.Canvas("MainCanvas", root);
            var screen = (RectTransform)canvas.transform;
            screen.anchorMin = Vector2.zero;
            screen.anchorMax = Vector2.one;
            screen.sizeDelta = Vector2.zero;
            Build.Set(uiManager, "mainCanvas", canvas);
            settings = SettingsPanel.Create(canvas, InputActions.Asset);
            Build.Set(uiManager, "uiSettings", settings);
            Build.Set(uiManager, "costumeLibrary", Costumes);
            Build.SetList(uiManager, "randomNames", "Apprentice", "Scribe", "Acolyte", "Hermit");
            return uiManager;
        }

        public static Component Create(out GameObject settings)
        {
            Component uiManager = Manager(out GameObject canvas, out settings);
            Component uiGame = Build.Script(Ui.Node("UIGame", canvas), "UIGame");
            LoadingScreen(uiGame);
            Book(uiGame);
            Build.Wire(uiGame);
            Build.Set(uiManager, "uiGame", uiGame);
            OverlayEffects(uiGame);
            Statuses.Bar(uiGame);
            Death.Ui(uiGame);
            Tasks.RoundList(uiGame);
            Build.Set(uiManager, "uiChat", Panel("UIChat", canvas));
            Build.Set(uiManager, "uiTooltip", Panel("UITooltip", canvas));
            return uiManager;
        }

        private static Component Panel(string script, GameObject canvas)
        {
            Component panel = Build.Script(Ui.Node(script, canvas), script);
            Build.Wire(panel);
            return panel;
        }

        // The loading screen: one fader over its canvas group, the animated text on it.
        private static void LoadingScreen(Component uiGame)
        {
            GameObject screen = Ui.Fader("LoadingScreen", uiGame.gameObject);
            Build.Set(uiGame, "loadingScreenFader", screen);
            Build.Set(uiGame, "loadingScreenCanvasGroup", screen);
            Build.Set(uiGame, "loadingScreenText", Ui.Text("LoadingText", screen));
        }

        // The book's panel: its fader over its own canvas group, closed until a book is opened.
        private static void Book(Component uiGame)
        {
            GameObject panel = Ui.Fader("UIBook", uiGame.gameObject);
            Component book = Build.Script(panel, "UIBook");
            Build.Set(book, "fader", panel);
            Build.Set(book, "canvasGroup", panel);
            CanvasGroup group = panel.GetComponent<CanvasGroup>();
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;
            Build.Wire(book);
            Build.Set(uiGame, "uiBook", book);
        }

        // The full-screen overlay the drunk status blends in, with its material.
        private static void OverlayEffects(Component uiGame)
        {
            Type type = Build.ScriptType("UIOverlayEffects");
            Component overlays = uiGame != null && type != null ? uiGame.GetComponentInChildren(type, true) : null;
            FullScreenPassRendererFeature drunk = ScriptableObject.CreateInstance<FullScreenPassRendererFeature>();
            drunk.name = "DrunkOverlay";
            drunk.passMaterial = new Material(Shader.Find("Hidden/DrunkOverlay"));
            Build.Set(overlays, "drunkOverlayFeature", drunk);
        }

        // The project's costume library asset, shared by the scenes and the pawn.
        public static ScriptableObject Costumes => _costumes != null ? _costumes : (_costumes = CreateCostumes());

        private static ScriptableObject CreateCostumes()
        {
            ScriptableObject library = Build.Asset("CostumeLibrarySO", "Costumes");
            Build.Append(library, "costumes", ("costumeUIColor", new Color(0.8f, 0.3f, 0.3f)), ("localisationKey", "COSTUME_RED"));
            Build.Append(library, "costumes", ("costumeUIColor", new Color(0.3f, 0.5f, 0.9f)), ("localisationKey", "COSTUME_BLUE"));
            Build.Append(library, "costumes", ("costumeUIColor", new Color(0.3f, 0.8f, 0.4f)), ("localisationKey", "COSTUME_GREEN"));
            Build.Append(library, "costumes", ("costumeUIColor", new Color(0.9f, 0.8f, 0.3f)), ("localisationKey", "COSTUME_YELLOW"));
            return library;
        }
    }
}
