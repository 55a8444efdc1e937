/*
 * Binds the mind-sync option controls to a Session.MindSyncSettings. SetMindSyncSettings fills the
 * toggles and fields, or blanks them for null, and GetMindSyncSettings reads them back. After each
 * such change, UpdateUiElementsBasedOnToggles enables only the fields the current toggles make
 * relevant, then runs ValidateInputs, which paints each invalid enabled field red.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MindSyncOptionsHandler : MonoBehaviour
{
    [SerializeField] private Toggle BinauralBeatsToggle;
    [SerializeField] private Toggle SlowStrobeToggle;
    [SerializeField] private Toggle UseIsochronicsToggle;

    [SerializeField] private TMP_InputField BaseToneInput;
    [SerializeField] private TMP_InputField WakeFrequencyInput;
    [SerializeField] private TMP_InputField TranceFrequencyInput;
    [SerializeField] private TMP_InputField BringDownTimeInput;
    [SerializeField] private TMP_InputField WakeUpTimeInput;

    [SerializeField] private Toggle OscillateToggle;
    [SerializeField] private TMP_InputField OscillateRangeInput;
    [SerializeField] private TMP_InputField OscillateTimeInput;

    /// <summary>
    /// Changed only by SetOptionsForLoopingSession; while true the wake-up time field is disabled.
    /// </summary>
    bool isLooping = false;

	/// <summary>
	/// Frequencies and oscillation time must be positive decimals, the two times positive integers,
	/// and the range is checked against the trance frequency; nothing is returned, only colours
	/// change.
	/// </summary>
	public void ValidateInputs()
    {
        MarkInput(BaseToneInput, IsPositiveFloat(BaseToneInput.text));
        MarkInput(WakeFrequencyInput, IsPositiveFloat(WakeFrequencyInput.text));
        MarkInput(TranceFrequencyInput, IsPositiveFloat(TranceFrequencyInput.text));

        MarkInput(BringDownTimeInput, IsPositiveInt(BringDownTimeInput.text));
        MarkInput(WakeUpTimeInput, IsPositiveInt(WakeUpTimeInput.text));

        MarkInput(OscillateTimeInput, IsPositiveFloat(OscillateTimeInput.text));
        MarkInput(OscillateRangeInput, IsOscillateRangeValid(OscillateRangeInput.text));
    }

    private void MarkInput(TMP_InputField input, bool isValid)
    {
        // A disabled field is always white, so stale text in a field a toggle switched off never
        // shows as an error.
        if (isValid || !input.interactable)
        {
            input.GetComponent<Image>().color = Color.white;
        }
        else
        {
            input.GetComponent<Image>().color = Color.red;
        }
    }

    /// <summary>
    /// TryParse fails on empty or non-numeric text, and zero also counts as invalid.
    /// </summary>
    private bool IsPositiveInt(string text)
    {
        int val;
        bool success = int.TryParse(text, out val);
        return success && val > 0;
    }

    private bool IsPositiveFloat(string text)
    {
        float val;
        bool success = float.TryParse(text, out val);
        return success && val > 0f;
    }

    /// <summary>
    /// Valid only when this value and the trance frequency both parse and 0 &lt; range &lt; trance
    /// / 2. With trance 10, ranges strictly between 0 and 5 pass and 5 fails; an invalid trance
    /// frequency makes any range invalid.
    /// </summary>
    private bool IsOscillateRangeValid(string text)
    {
        float val;
        bool success = float.TryParse(text, out val);

        bool tranceFrequencyValid = IsPositiveFloat(TranceFrequencyInput.text);
        if (success && tranceFrequencyValid)
        {
            float tranceFrequency;
            float.TryParse(TranceFrequencyInput.text, out tranceFrequency);

            return val > 0f && val < (tranceFrequency / 2f);
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Unparseable text leaves a setting at 0, since TryParse writes the default on failure; no
    /// validation is done here.
    /// </summary>
    public Session.MindSyncSettings GetMindSyncSettings()
    {
        Session.MindSyncSettings mindSyncSettings = new Session.MindSyncSettings();

        mindSyncSettings.UseBinauralBeats = BinauralBeatsToggle.isOn;
        mindSyncSettings.UseSlowStrobe = SlowStrobeToggle.isOn;
        mindSyncSettings.UseIsochronicTones = UseIsochronicsToggle.isOn;

        float.TryParse(BaseToneInput.text, out mindSyncSettings.BinauralBaseFrequency);
        float.TryParse(TranceFrequencyInput.text, out mindSyncSettings.TranceFrequency);
        float.TryParse(WakeFrequencyInput.text, out mindSyncSettings.WakeFrequency);

        int.TryParse(BringDownTimeInput.text, out mindSyncSettings.BringDownTime);
        int.TryParse(WakeUpTimeInput.text, out mindSyncSettings.WakeUpTime);

        mindSyncSettings.ShouldOscillateInTrance = OscillateToggle.isOn;
        float.TryParse(OscillateRangeInput.text, out mindSyncSettings.OscillationFrequencyRange);
        float.TryParse(OscillateTimeInput.text, out mindSyncSettings.OscillationTime);

        return mindSyncSettings;
    }

    public void SetMindSyncSettings(Session.MindSyncSettings newSettings)
    {
        // A null settings object switches every toggle off and blanks every field, which the
        // enabling rules then turn into all inputs disabled.
        if(newSettings == null)
        {
            BinauralBeatsToggle.isOn = false;
            SlowStrobeToggle.isOn = false;
            UseIsochronicsToggle.isOn = false;

            BaseToneInput.text = string.Empty;
            WakeFrequencyInput.text = string.Empty;
            TranceFrequencyInput.text = string.Empty;

            BringDownTimeInput.text = string.Empty;
            WakeUpTimeInput.text = string.Empty;

            OscillateToggle.isOn = false;
            OscillateRangeInput.text = string.Empty;
            OscillateTimeInput.text = string.Empty;
        }
        else
        {
            BinauralBeatsToggle.isOn = newSettings.UseBinauralBeats;
            SlowStrobeToggle.isOn = newSettings.UseSlowStrobe;
            UseIsochronicsToggle.isOn = newSettings.UseIsochronicTones;

            // "##.###" rounds to at most three decimals and drops zeros: 7.83 gives "7.83", 0.5
            // gives ".5", and 0 gives an empty string that then fails validation.
            BaseToneInput.text = newSettings.BinauralBaseFrequency.ToString("##.###");
            WakeFrequencyInput.text = newSettings.WakeFrequency.ToString("##.###");
            TranceFrequencyInput.text = newSettings.TranceFrequency.ToString("##.###");

            // Plain ToString, so a zero time shows as "0".
            BringDownTimeInput.text = newSettings.BringDownTime.ToString();
            WakeUpTimeInput.text = newSettings.WakeUpTime.ToString();

            OscillateToggle.isOn = newSettings.ShouldOscillateInTrance;
            OscillateRangeInput.text = newSettings.OscillationFrequencyRange.ToString("##.###");
            OscillateTimeInput.text = newSettings.OscillationTime.ToString("##.###");
        }

        // Runs after all values are set so that enabling and validation see the new ones.
        UpdateUiElementsBasedOnToggles();
    }

    public void SetOptionsForLoopingSession(bool isLooping)
    {
        this.isLooping = isLooping;
        UpdateUiElementsBasedOnToggles();
    }

    /// <summary>
    /// Base tone applies only to binaural beats or isochronic tones, not to the strobe alone, and
    /// the other fields need any of the three. Wake-up time is also off while looping, and range
    /// and time also need the oscillate toggle.
    /// </summary>
    public void UpdateUiElementsBasedOnToggles()
    {
        bool anyMindSync = BinauralBeatsToggle.isOn || SlowStrobeToggle.isOn || UseIsochronicsToggle.isOn;

        BaseToneInput.interactable = BinauralBeatsToggle.isOn || UseIsochronicsToggle.isOn;
        WakeFrequencyInput.interactable = anyMindSync;
        TranceFrequencyInput.interactable = anyMindSync;
        BringDownTimeInput.interactable = anyMindSync;
        WakeUpTimeInput.interactable = anyMindSync && !isLooping;

        OscillateToggle.interactable = anyMindSync;
        OscillateRangeInput.interactable = anyMindSync && OscillateToggle.isOn;
        OscillateTimeInput.interactable = anyMindSync && OscillateToggle.isOn;

        ValidateInputs();
    }
}
