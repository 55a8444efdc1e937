/*
 * Reads and writes the session's text script straight from its one input field.
 */
using UnityEngine;
using TMPro;

public class TextScriptHandler : MonoBehaviour
{
    [SerializeField] private TMP_InputField TextScriptInput;

    public string GetText()
    {
        return TextScriptInput.text;
    }

    public void SetText(string text)
    {
        TextScriptInput.text = text;
    }
}
