/*
 * Moves SubliminalSettings to and from two time input fields.
 */
using UnityEngine;
using TMPro;

public class SubliminalSettingsManager : MonoBehaviour
{
    [SerializeField] private TMP_InputField DisplayTimeInput;
    [SerializeField] private TMP_InputField PauseTimeInput;

    public Session.SubliminalSettings GetSettings()
    {
        Session.SubliminalSettings settings = new Session.SubliminalSettings();

        // Text that does not parse leaves 0, since TryParse sets its out value to 0 on failure.
        float.TryParse(DisplayTimeInput.text, out settings.DisplayTime);
        float.TryParse(PauseTimeInput.text, out settings.PauseTime);

        return settings;
    }

    public void SetSettings(Session.SubliminalSettings newSettings)
    {
        if (newSettings == null)
        {
            DisplayTimeInput.text = string.Empty;
            PauseTimeInput.text = string.Empty;
        }
        else
        {
            // "##.###" rounds to three decimals and drops a leading zero: 0.5 shows as ".5" and 3
            // as "3".
            DisplayTimeInput.text = newSettings.DisplayTime.ToString("##.###");
            PauseTimeInput.text = newSettings.PauseTime.ToString("##.###");
        }
    }
}
