/*
 * Holds in-memory session state. CreateSessionData builds a Session object for serialization, and
 * LoadSessionFromData fills the model back from one. The icon travels as PNG bytes with a
 * ContainsIconPng flag and is rebuilt as a Sprite on load. LoadSessionFromFinalData restores only
 * a subset from a FinalSessionDescription.
 */
using System.IO;
using UnityEngine;


public class SessionModel
{

    private bool isLooping = false;
    public Sprite IconSprite;
    /// <summary>
    /// Null until set or loaded; CreateSessionData substitutes a fresh default object, so the
    /// produced Session never holds null here.
    /// </summary>
    private Session.MindSyncSettings mindSyncSettings = null;
    private Session.SubliminalSettings textSubliminalsSettings;
    private Session.SubliminalSettings imageSubliminalsSettings;

    private string title = "placeholderTitle";

    private string description = "placeholderDesciption";

    private string audioFile = "";

    private string subliminals = "";

    private string hypnoticEffect = "";

    private string iconFile = "";

    private string textScript = "";

    public string Title { get => title; set => title = value; }
    public string Description { get => description; set => description = value; }
    public string AudioFile { get => audioFile; set => audioFile = value; }
    public string Subliminals { get => subliminals; set => subliminals = value; }
    public string HypnoticEffect { get => hypnoticEffect; set => hypnoticEffect = value; }
    public bool IsLooping { get => isLooping; set => isLooping = value; }
    public string IconFile { get => iconFile; set => iconFile = value; }
    public string TextScript { get => textScript; set => textScript = value; }
    public Session.MindSyncSettings MindSyncSettings { get => mindSyncSettings; set => mindSyncSettings = value; }
    public Session.SubliminalSettings TextSubliminalsSettings { get => textSubliminalsSettings; set => textSubliminalsSettings = value; }
    public Session.SubliminalSettings ImageSubliminalsSettings { get => imageSubliminalsSettings; set => imageSubliminalsSettings = value; }

    /// <summary>
    /// The audio path and subliminal text are wrapped in new nested objects on each call, while the
    /// mind-sync settings object is assigned by reference.
    /// </summary>
    public Session CreateSessionData()
    {
        Session session = new Session();
        session.Name = title;
        session.Description = description;
        session.audiofile = new Session.AudioFile();
        session.audiofile.Path = audioFile;

        session.textSubliminals = new Session.TextSubliminals();
        session.textSubliminals.Subliminals = subliminals;

        session.HypnoticEffect = hypnoticEffect;
        session.mindSyncSettings = (mindSyncSettings == null) ? new Session.MindSyncSettings() : mindSyncSettings;

        session.IsLooping = isLooping;

        session.textScript = textScript;

        // The flag is stored separately so a loader knows whether IconData holds a PNG.
        session.ContainsIconPng = IconSprite != null;
        if(IconSprite != null)
        {
            session.IconData = IconSprite.texture.EncodeToPNG();
        }

        session.TextSubliminalsSettings = textSubliminalsSettings;
        session.ImageSubliminalsSettings = imageSubliminalsSettings;

        return session;
    }

    /// <summary>
    /// A missing textSubliminals becomes an empty string, but audiofile is read directly, so data
    /// must carry one; mind-sync settings may come back null and are kept as-is.
    /// </summary>
    public void LoadSessionFromData(Session data)
    {
        title = data.Name;
        description = data.Description;
        audioFile = data.audiofile.Path;
        if (data.textSubliminals != null)
        {
            subliminals = data.textSubliminals.Subliminals;

        }
        else
        {
            subliminals = "";
        }
        hypnoticEffect = data.HypnoticEffect;
        mindSyncSettings = data.mindSyncSettings;
        isLooping = data.IsLooping;
        textScript = data.textScript;

        LoadIconSprite(data.ContainsIconPng, data.IconData);

        textSubliminalsSettings = data.TextSubliminalsSettings;
        imageSubliminalsSettings = data.ImageSubliminalsSettings;

    }

    private void LoadIconSprite(bool containsIconPng, byte[] iconData)
    {
        if (containsIconPng)
        {
            Texture2D texture = new Texture2D(2, 2);
            texture.LoadImage(iconData); //..this will auto-resize the texture dimensions.
            // The rect spans the whole decoded image, and the pivot (0,0) is its bottom-left
            // corner.
            IconSprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2());
        }
        else
        {
            // Without PNG data, any earlier icon is dropped.
            IconSprite = null;
        }
    }

    /// <summary>
    /// Restores only title, description and icon; all other fields keep their current values.
    /// </summary>
    public void LoadSessionFromFinalData(FinalSessionDescription data)
    {
        title = data.Name;
        description = data.Description;

        LoadIconSprite(data.ContainsIconPng, data.IconData);
    }
}
