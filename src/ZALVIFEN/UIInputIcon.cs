/*
 * Shows the control bound to an input as either a sprite or a text key label. The SetInput
 * overloads chain from mapping to action to default binding to display, and each returns silently
 * when InputManager.Instance is null.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ZALVIFEN
{
    public class UIInputIcon : MonoBehaviour
{
    [SerializeField] private GameObject keyObj;
    [SerializeField] private TMP_Text keyText;

    [SerializeField] private GameObject buttonObj;
    [SerializeField] private Image buttonIcon;

    public void SetInput(InputMapping inputMapping, InputMode inputMode)
    {
        InputManager inputManager = InputManager.Instance;
        if (inputManager == null) { return; }

        InputAction action = inputManager.GetActionByInputMapping(inputMapping);
        SetInput(action, inputMode);
    }

    public void SetInput(InputAction action, InputMode inputMode)
    {
        InputManager inputManager = InputManager.Instance;
        if (inputManager == null) { return; }

        InputBinding inputBinding = inputManager.GetDefaultBinding(action, inputMode);
        SetInput(inputBinding, action);
    }

    public void SetInput(InputBinding inputBinding, InputAction action)
    {
        InputManager inputManager = InputManager.Instance;
        if (inputManager == null) { return; }

        // A sprite takes precedence; the result string is used only when no icon comes back.
        inputManager.TryGetInputDisplay(inputBinding, action, out string result, out Sprite icon);

        if (icon != null)
        {
            //set ui icon
            SetIcon(icon);
        }
        else
        {
            //set ui key
            SetKey(result);
        }


    }

    /// <summary>
    /// SetKey and SetIcon each show one of the two objects and hide the other, so exactly one is
    /// visible after either call.
    /// </summary>
    public void SetKey(string str)
    {
        keyText.text = str;
        keyObj.SetActive(true);

        buttonObj.SetActive(false);
    }

    public void SetIcon(Sprite icon)
    {
        buttonIcon.sprite = icon;
        keyObj.SetActive(false);

        buttonObj.SetActive(true);
    }
}
}
