using System.Linq;
using UnityEngine;
using ZALVIFEN;

// The player's ways through the menu that the tests of the start, menu and lobby take.
internal static class MenuSteps
{
    // First start: brightness and language confirmed, the title skipped, the main menu up.
    public static GameWorld ToMainMenu()
    {
        GameWorld world = GameWorld.Boot();
        // The two Continues confirm brightness and then language, and Skip passes the title.
        foreach (string button in new[] { "Continue", "Continue", "Skip" })
        {
            world.Click(button);
        }
        world.RunUntil(MenuIsIn, 1000);
        return world;
    }

    // The main menu's 3D buttons have come in.
    public static bool MenuIsIn()
    {
        // Any Animator named "Buttons" with Visible set counts as the menu being in.
        return Object.FindObjectsByType<Animator>(FindObjectsSortMode.None).Any(a => a.name == "Buttons" && a.GetBool("Visible"));
    }

    // From the game: the settings menu's Main Menu, back to the main menu.
    public static void LeaveGame(GameWorld world)
    {
        // Only works from inside a game, since it opens the in-game settings menu.
        world.Do("press Settings");
        world.Click("MainMenu");
        world.RunUntil(MenuIsIn, 1000);
    }

    public static UISaveSlot[] Slots()
    {
        // Sibling order gives slot order, so index 0 is slot one; inactive slots are included.
        return Object.FindObjectsByType<UISaveSlot>(FindObjectsInactive.Include, FindObjectsSortMode.None).OrderBy(s => s.transform.GetSiblingIndex()).ToArray();
    }

    // A control of the open settings menu, found by the name of its setting.
    public static T Setting<T>(string name) where T : Component
    {
        // Inactive children are searched too; First throws if no setting has that name.
        return UIManager.Instance.uiSettings.GetComponentsInChildren<Transform>(true).First(t => t.name == name).GetComponentInChildren<T>(true);
    }

    public static string Text(Component root, string name)
    {
        return root.GetComponentsInChildren<TMPro.TMP_Text>(true).First(t => t.name == name).text;
    }
}
