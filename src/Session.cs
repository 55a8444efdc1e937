/*
 * Holds everything a session file stores as one serializable graph of nested settings classes;
 * SessionFileBinder admits only these classes and FinalSessionDescription, so a field of any new
 * class type would make loading throw.
 */
using System;

[Serializable]
public class Session
{
    public string Name;
    public string Description;
    public string HypnoticEffect;
    public string textScript;
    public bool IsLooping;
    public bool ContainsIconPng;
    public byte[] IconData;
    public AudioFile audiofile;
    public TextSubliminals textSubliminals;
    public MindSyncSettings mindSyncSettings;
    /// <summary>
    /// The same SubliminalSettings class serves both text and image subliminals.
    /// </summary>
    public SubliminalSettings TextSubliminalsSettings;
    public SubliminalSettings ImageSubliminalsSettings;

    [Serializable]
    public class AudioFile
    {
        public string Path;
    }

    [Serializable]
    public class TextSubliminals
    {
        public string Subliminals;
    }

    [Serializable]
    public class MindSyncSettings
    {
        public bool UseBinauralBeats;
        public bool UseSlowStrobe;
        public bool UseIsochronicTones;
        public bool ShouldOscillateInTrance;

        public float BinauralBaseFrequency;
        public float TranceFrequency;
        public float WakeFrequency;
        public float OscillationFrequencyRange;
        public float OscillationTime;

        public int BringDownTime;
        public int WakeUpTime;
    }

    [Serializable]
    public class SubliminalSettings
    {
        // seconds a subliminal is shown, and between two
        public float DisplayTime;
        public float PauseTime;
    }
}
