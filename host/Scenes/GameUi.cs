using UnityEngine;

namespace Host
{
    // The game scene's UI: UIManager with its canvas, the in-game panels (UIGame and what it shows, the
    // chat, the tooltip), the settings and the costume library the player list colours come from.
    public static class GameUi
    {
        public static Component Create(out GameObject settings)
        {
            GameObject root = Build.Object("UIManager");
            Component uiManager = Build.Script(root, "UIManager");
            GameObject canvas = Ui.Canvas("MainCanvas", root);
            Build.Set(uiManager, "mainCanvas", canvas);

            Build.Set(uiManager, "uiGame", Panel("UIGame", canvas));
            Build.Set(uiManager, "uiChat", Panel("UIChat", canvas));
            Build.Set(uiManager, "uiTooltip", Panel("UITooltip", canvas));
            settings = SettingsPanel.Create(canvas, InputActions.Asset);
            Build.Set(uiManager, "uiSettings", settings);
            Build.Set(uiManager, "costumeLibrary", Costumes());
            Build.SetList(uiManager, "randomNames", "Apprentice", "Scribe", "Acolyte", "Hermit");
            return uiManager;
        }

        private static Component Panel(string script, GameObject canvas)
        {
            Component panel = Build.Script(Ui.Node(script, canvas), script);
            Build.Wire(panel);
            return panel;
        }

        private static ScriptableObject Costumes()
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
