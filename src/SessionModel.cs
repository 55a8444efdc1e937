using System.IO;
using UnityEngine;


public class SessionModel
{

    private bool isLooping = false;
    public Sprite IconSprite;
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

    public Session CreateSessionData()
    {
        Session Session = new Session();
        Session.Name = title;
        Session.Description = description;
        Session.audiofile = new Session.AudioFile();
        Session.audiofile.Path = audioFile;

        Session.textSubliminals = new Session.TextSubliminals();
        Session.textSubliminals.Subliminals = subliminals;

        Session.HypnoticEffect = hypnoticEffect;
        Session.mindSyncSettings = (mindSyncSettings == null) ? new Session.MindSyncSettings() : mindSyncSettings;

        Session.IsLooping = isLooping;

        Session.textScript = textScript;

        Session.ContainsIconPng = IconSprite != null;
        if(IconSprite != null)
        {
            Session.IconData = IconSprite.texture.EncodeToPNG();
        }

        Session.TextSubliminalsSettings = textSubliminalsSettings;
        Session.ImageSubliminalsSettings = imageSubliminalsSettings;

        return Session;
    }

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
            byte[] fileData = iconData;
            Texture2D texture = new Texture2D(2, 2);
            texture.LoadImage(fileData); //..this will auto-resize the texture dimensions.
            IconSprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2());
        }
        else
        {
            IconSprite = null;
        }
    }

    public void LoadSessionFromFinalData(FinalSessionDescription data)
    {
        title = data.Name;
        description = data.Description;

        LoadIconSprite(data.ContainsIconPng, data.IconData);
    }
}
