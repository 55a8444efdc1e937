/*
 * Drives the editor end to end through EditorHost. Each test gets a fresh temp folder with the
 * data path under it and a newly built scene. It then clicks handlers by name, types into widgets,
 * and answers file dialogs by swapping standard input. Assertions read widgets back through the
 * host's object map, inspect the files written, or capture standard output. Parallel runs are
 * turned off for the assembly because the scene map, the data path, player prefs and the console
 * streams are static and shared by every test.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using MMMNetwork;
using NAudio.Wave;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test builds the host's scene and uses it as the host does: clicks, typing, dialogs answered on standard input.
public class EditorTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own temporary folder,
    /// deleted in Dispose.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;

    public EditorTests()
    {
        // The data folder sits inside the test folder, so Dispose removes it with everything else.
        Application.persistentDataPath = Directory.CreateDirectory(folder + "/data").FullName;
        EditorHost.BuildScene();
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }

    private static T Get<T>(string name)
    {
        return (T)EditorHost.Objects[name];
    }

    private static string Text(string name)
    {
        return Get<TMP_InputField>(name).text;
    }

    private static bool Active(string name)
    {
        return Get<GameObject>(name).activeSelf;
    }

    // clicks a handler, answers its file dialog with the given lines, then runs a frame
    private static void Click(string handler, params string[] answers)
    {
        // The trailing newline ends the last answer; with no answers, a dialog reads an empty line
        // and cancels.
        Console.SetIn(new StringReader(string.Join("\n", answers) + "\n"));
        EditorHost.Execute("click " + handler);
        // The frame lets queued Dispatcher actions and Update run before the test checks the
        // result.
        EditorHost.Frame();
    }

    private static void Set(string widget, string value)
    {
        EditorHost.Execute($"set {widget} {value}");
    }

    private string Png(string name, int width, int height)
    {
        // A blank texture of the given size, written as PNG, is enough for tests that read the
        // size back.
        File.WriteAllBytes(folder + "/" + name, new Texture2D(width, height).EncodeToPNG());
        return folder + "/" + name;
    }

    private string Wav(string name)
    {
        // 8000 Hz, 16-bit mono: 32000 zero bytes are 16000 samples, two seconds of silence.
        using (WaveFileWriter writer = new WaveFileWriter(folder + "/" + name, new WaveFormat(8000, 16, 1)))
        {
            writer.Write(new byte[32000], 0, 32000);
        }
        return folder + "/" + name;
    }

    private static string Output(Action action)
    {
        TextWriter before = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            // Restored in finally, so a failing action does not leave later tests writing into
            // this buffer.
            Console.SetOut(before);
        }
        return output.ToString();
    }

    [Fact]
    public void StartHidesTransmissionAndSessionPanels()
    {
        Assert.False(Active("Main.TransmissionRoot"));
        Assert.False(Active("Main.CommonInfosRoot"));
        Assert.False(Active("Main.FeaturesRoot"));
    }

    [Fact]
    public void NewSessionResetsTempFolderAndShowsPanels()
    {
        // A leftover folder in temp shows that New empties temp rather than only adding to it.
        Directory.CreateDirectory(folder + "/data/temp/old");
        Click("Main.OnClickNew");

        Assert.Empty(Directory.GetFileSystemEntries(folder + "/data/temp"));
        Assert.Equal("Title...", Text("Main.TitleInput"));
        Assert.Equal("Description...", Text("Main.DescriptionInput"));
        Assert.True(Active("Main.CommonInfosRoot") && Active("Main.FeaturesRoot"));
    }

    [Fact]
    public void SaveAsThenLoadRestoresEveryFieldAndArchivesTheSessionFolder()
    {
        Click("Main.OnClickNew");
        Set("Main.TitleInput", "Deep calm");
        Set("Main.DescriptionInput", "Evening session");
        Set("Main.SubliminalsInput", "relax");
        Set("TextScriptHandler.TextScriptInput", "Breathe in.");
        Click("Main.IterateSpiral 1");
        Set("Main.LoopingToggle", "on");
        Set("MindSyncOptionsHandler.SlowStrobeToggle", "on");
        Set("MindSyncOptionsHandler.TranceFrequencyInput", "6.5");
        Set("MindSyncOptionsHandler.WakeUpTimeInput", "7");
        Set("textSubliminalSettingsManager.DisplayTimeInput", "0.5");
        Set("imageSubliminalSettingsManager.PauseTimeInput", "3");
        Click("Main.OnClickSelectIcon", Png("icon.png", 5, 3));
        Click("Main.OnClickSelectAudio", Wav("tone.wav"));
        Click("SublimPicsHandler.OnClickAddPicture", Png("picture.png", 2, 2));
        Click("Main.OnClickSaveAs", folder + "/calm.mmm");

        using (ZipArchive archive = ZipFile.OpenRead(folder + "/calm.mmm"))
        {
            // Entries are sorted ordinally so they compare as a set: the core file at the root,
            // and the audio and pictures under a folder named after the file.
            Assert.Equal(new[] { "calm.mmmcore", "calm/sublimpics/picture.png", "calm/tone.wav" },
                archive.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
        }

        // A fresh scene proves the values come from the file and not from widgets left over.
        EditorHost.BuildScene();
        Click("Main.OnClickLoad", folder + "/calm.mmm");

        Assert.Equal("Deep calm", Text("Main.TitleInput"));
        Assert.Equal("Evening session", Text("Main.DescriptionInput"));
        Assert.Equal("relax", Text("Main.SubliminalsInput"));
        Assert.Equal("Breathe in.", Text("TextScriptHandler.TextScriptInput"));
        Assert.Equal("Classic", Get<SpiralChooser>("SpiralChooser").GetCurrentSpiralName());
        Assert.True(Get<Toggle>("Main.LoopingToggle").isOn);
        Assert.True(Get<Toggle>("MindSyncOptionsHandler.SlowStrobeToggle").isOn);
        Assert.Equal("6.5", Text("MindSyncOptionsHandler.TranceFrequencyInput"));
        Assert.Equal("7", Text("MindSyncOptionsHandler.WakeUpTimeInput"));
        // The "##.###" format in SubliminalSettingsManager writes 0.5 back as ".5".
        Assert.Equal(".5", Text("textSubliminalSettingsManager.DisplayTimeInput"));
        Assert.Equal("3", Text("imageSubliminalSettingsManager.PauseTimeInput"));
        // 5 is the width of the icon PNG made above, so the loaded icon is the chosen image.
        Assert.Equal(5, Get<Image>("IconHandler.IconImage").sprite.texture.width);
        Assert.Equal("tone.wav", Get<TMP_Text>("Main.AudiofileLabel").text);
        Assert.Equal("picture.png", Get<TMP_Text>("SublimPicsHandler.PictureList").text);
    }

    [Fact]
    public void SaveWritesBackToItsFileAndAsksForAPathWithoutOne()
    {
        Click("Main.OnClickNew");
        Click("Main.OnClickSave", folder + "/a.mmm");
        Assert.True(File.Exists(folder + "/a.mmm"));

        Set("Main.TitleInput", "Changed");
        // No answers here: if Save asked again, the empty line would cancel it and the title check
        // below would fail.
        Click("Main.OnClickSave");
        Click("Main.OnClickNew");
        Click("Main.OnClickLoad", folder + "/a.mmm");
        Assert.Equal("Changed", Text("Main.TitleInput"));

        Set("Main.TitleInput", "Changed again");
        Click("Main.OnClickSave");
        Click("Main.OnClickLoad", folder + "/a.mmm");
        Assert.Equal("Changed again", Text("Main.TitleInput"));
    }

    [Fact]
    public void LoadOpensARawCoreFile()
    {
        using (FileStream raw = File.Create(folder + "/old.mmm"))
        {
            // A session serialized straight into the file, not zipped, must still load.
            new BinaryFormatter().Serialize(raw, new Session { Name = "Old one", audiofile = new Session.AudioFile() });
        }
        Click("Main.OnClickLoad", folder + "/old.mmm");

        Assert.Equal("Old one", Text("Main.TitleInput"));
        Assert.True(Active("Main.FeaturesRoot"));

        // a file of another type is refused before that type is built
        using (FileStream other = File.Create(folder + "/other.mmm"))
        {
            new BinaryFormatter().Serialize(other, new NotASession());
        }
        // The exception reaches the test wrapped by reflection, since Click does not catch it;
        // Built staying false shows the binder refused before the object was made.
        Assert.Throws<TargetInvocationException>(() => Click("Main.OnClickLoad", folder + "/other.mmm"));
        Assert.False(NotASession.Built);
    }

    /// <summary>
    /// Records whether BinaryFormatter ever finished building one; the flag is static, so once set
    /// it would stay true for later checks.
    /// </summary>
    [Serializable]
    private class NotASession
    {
        public static bool Built;

        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            Built = true;
        }
    }

    [Fact]
    public void ExportFinalHoldsEncryptedSessionAndOpensReadOnly()
    {
        Click("Main.OnClickNew");
        Set("Main.TitleInput", "Final");
        Click("Main.OnClickExportFinal", folder + "/final.mmm");

        using (ZipArchive archive = ZipFile.OpenRead(folder + "/final.mmm"))
        {
            Assert.Equal(new[] { "final.mmmfinal", "final.mmmmm" }, archive.Entries.Select(e => e.Name).OrderBy(n => n, StringComparer.Ordinal));
            MemoryStream encrypted = new MemoryStream();
            archive.GetEntry("final.mmmmm").Open().CopyTo(encrypted);
            // Reading the copied entry as a zip fails, so its bytes are not a plain archive.
            Assert.Throws<InvalidDataException>(() => new ZipArchive(encrypted));
        }
        // Only the archive itself is left: no working files named final remain in the folder.
        Assert.Equal(new[] { "final.mmm" }, Directory.GetFiles(folder, "final*").Select(Path.GetFileName));

        EditorHost.BuildScene();
        Click("Main.OnClickLoad", folder + "/final.mmm");
        Assert.Equal("Final", Text("Main.TitleInput"));
        // A final export opens read-only: the features are hidden, and the title and the icon's
        // select button are locked.
        Assert.False(Active("Main.FeaturesRoot"));
        Assert.False(Get<TMP_InputField>("Main.TitleInput").interactable);
        Assert.False(Get<Button>("IconHandler.SelectButton").interactable);
    }

    [Fact]
    public void SpiralChoiceWrapsAndRejectsOtherModifiers()
    {
        // With three spirals, -1 from the first wraps to the last, Vortex, and +1 from there wraps
        // back to Classic.
        Click("Main.IterateSpiral -1");
        Assert.Equal("Vortex", Get<SpiralChooser>("SpiralChooser").GetCurrentSpiralName());
        Click("Main.IterateSpiral 1");
        Assert.Equal("Classic", Get<SpiralChooser>("SpiralChooser").GetCurrentSpiralName());
        Assert.Same(Get<SpiralChooser>("SpiralChooser").Spirals[0].image, Get<Image>("SpiralChooser.spiralPreviewImage").sprite);

        // A step of 2 is refused with ArgumentOutOfRangeException, which reaches the test wrapped
        // by reflection.
        Exception thrown = Assert.Throws<TargetInvocationException>(() => Click("Main.IterateSpiral 2"));
        Assert.IsType<ArgumentOutOfRangeException>(thrown.InnerException);
    }

    [Fact]
    public void MindSyncInputsFollowTogglesLoopingAndValidation()
    {
        Click("Main.OnClickNew");
        Set("MindSyncOptionsHandler.SlowStrobeToggle", "on");
        Set("MindSyncOptionsHandler.BaseToneInput", "abc");
        Click("MindSyncOptionsHandler.UpdateUiElementsBasedOnToggles");
        // With only slow strobe on, the base tone field is locked and its invalid text "abc" is
        // not marked red; the wake-up time stays open and the oscillation range stays locked.
        Assert.False(Get<TMP_InputField>("MindSyncOptionsHandler.BaseToneInput").interactable);
        Assert.Equal(Color.white, Get<TMP_InputField>("MindSyncOptionsHandler.BaseToneInput").GetComponent<Image>().color);
        Assert.True(Get<TMP_InputField>("MindSyncOptionsHandler.WakeUpTimeInput").interactable);
        Assert.False(Get<TMP_InputField>("MindSyncOptionsHandler.OscillateRangeInput").interactable);

        Set("Main.LoopingToggle", "on");
        Click("Main.UpdateVisualsForLooping");
        // Looping locks the wake-up time.
        Assert.False(Get<TMP_InputField>("MindSyncOptionsHandler.WakeUpTimeInput").interactable);

        Set("MindSyncOptionsHandler.BinauralBeatsToggle", "on");
        Set("MindSyncOptionsHandler.OscillateToggle", "on");
        Set("MindSyncOptionsHandler.WakeFrequencyInput", "14");
        Set("MindSyncOptionsHandler.TranceFrequencyInput", "10");
        Set("MindSyncOptionsHandler.OscillateRangeInput", "5");
        Click("MindSyncOptionsHandler.UpdateUiElementsBasedOnToggles");
        // Once binaural beats are on, the same "abc" turns the base tone red; a range of 5 with
        // trance 10 and wake 14 is red too, while 4.9 passes ValidateInputs.
        Assert.Equal(Color.red, Get<TMP_InputField>("MindSyncOptionsHandler.BaseToneInput").GetComponent<Image>().color);
        Assert.Equal(Color.red, Get<TMP_InputField>("MindSyncOptionsHandler.OscillateRangeInput").GetComponent<Image>().color);
        Set("MindSyncOptionsHandler.OscillateRangeInput", "4.9");
        Click("MindSyncOptionsHandler.ValidateInputs");
        Assert.Equal(Color.white, Get<TMP_InputField>("MindSyncOptionsHandler.OscillateRangeInput").GetComponent<Image>().color);
    }

    [Fact]
    public void IconIsShownAndCleared()
    {
        Click("Main.OnClickNew");
        Click("Main.OnClickSelectIcon", Png("icon.png", 4, 6));
        Assert.Equal(6, Get<Image>("IconHandler.IconImage").sprite.texture.height);

        Click("Main.OnClickClearIcon");
        Assert.Null(Get<Image>("IconHandler.IconImage").sprite);
    }

    [Fact]
    public void AudioIsCheckedBeforeItIsCopied()
    {
        Click("Main.OnClickNew");
        Click("Main.OnClickSelectAudio", Wav("tone.wav"));
        Assert.Equal("tone.wav", Get<TMP_Text>("Main.AudiofileLabel").text);
        Assert.True(File.Exists(folder + "/data/temp/unnamed/tone.wav"));

        File.WriteAllText(folder + "/broken.wav", "no audio here");
        // A .wav that cannot be decoded and a .txt file both leave the label and the session
        // folder as they were.
        Click("Main.OnClickSelectAudio", folder + "/broken.wav");
        File.WriteAllText(folder + "/notes.txt", "no audio here");
        Assert.Contains("unsupported file type: .txt", Output(() => Click("Main.OnClickSelectAudio", folder + "/notes.txt")));

        Assert.Equal("tone.wav", Get<TMP_Text>("Main.AudiofileLabel").text);
        Assert.Equal(new[] { "tone.wav" }, Directory.GetFiles(folder + "/data/temp/unnamed").Select(Path.GetFileName));
    }

    [Fact]
    public void PicturesAreAddedListedAndRemoved()
    {
        Click("Main.OnClickNew");
        Click("SublimPicsHandler.OnClickAddPicture", Png("one.png", 2, 2));
        Click("SublimPicsHandler.OnClickAddPicture", Png("two.png", 2, 2));
        // The list's order is not relied on, so it is sorted before comparing.
        Assert.Equal(new[] { "one.png", "two.png" }, Get<TMP_Text>("SublimPicsHandler.PictureList").text.Split('\n').Order());

        Click("SublimPicsHandler.OnClickRemovePicture one.png");
        Assert.Equal("two.png", Get<TMP_Text>("SublimPicsHandler.PictureList").text);
        // Removing by name deletes the copy in the session's sublimpics folder.
        Assert.False(File.Exists(folder + "/data/temp/unnamed/sublimpics/one.png"));
    }

    [Fact]
    public void SendWaitsForAClientAndSendsTheSession()
    {
        // Port 0 lets the system pick a free port; Port() reads it back from the status label.
        Get<MMMServer>("MMMServer").port = 0;
        // 200000 bytes counting 0 to 255 over and over, so a lost or reordered chunk shows.
        byte[] session = Enumerable.Range(0, 200000).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(folder + "/send.mmm", session);
        Click("Main.OnClickSend", folder + "/send.mmm");
        Click("Main.OnClickTransmissionCancel");
        Assert.False(Active("Main.TransmissionRoot"));
        // Binding the reported port again checks that cancelling let go of it.
        TcpListener freed = new TcpListener(IPAddress.Loopback, Port());
        freed.Start();
        freed.Stop();

        Click("Main.OnClickSend", folder + "/send.mmm");
        Assert.True(Active("Main.TransmissionRoot"));
        MemoryStream received = new MemoryStream();
        using (TcpClient player = new TcpClient("127.0.0.1", Port()))
        {
            // CopyTo reads until the server closes the connection after the last byte.
            player.GetStream().CopyTo(received);
        }
        // Up to 250 frames 20 ms apart, about five seconds, for the Dispatcher to run the status
        // updates until the done button shows.
        for (int frame = 0; frame < 250 && !Get<Button>("Main.TransmissionButtonDone").gameObject.activeSelf; frame++)
        {
            Thread.Sleep(20);
            EditorHost.Frame();
        }

        Assert.Equal(session, received.ToArray());
        Assert.Equal("sent 200000 bytes", Get<TMP_Text>("Main.TransmissionStatusLabel").text);
        Assert.False(Get<Button>("Main.TransmissionButtonCancel").gameObject.activeSelf);
        Click("Main.OnClickTransmissionDone");
        Assert.False(Active("Main.TransmissionRoot"));
    }

    private static int Port()
    {
        string status = Get<TMP_Text>("Main.NetworkStatusLabel").text;
        // The status reads "waiting for a client on port N...": word 6 is "N...", and trimming the
        // dots leaves N.
        return int.Parse(status.Split(' ')[6].TrimEnd('.'));
    }

    [Fact]
    public void ConsoleProDebugLinesCarryTheirTags()
    {
        // The message comes first, then on its own line a CPAPI command naming the filter or
        // watch; Watch prints "name : value" as the message.
        Assert.Equal("loaded\nCPAPI:{\"cmd\":\"Filter\" \"name\":\"Audio\"}" + Environment.NewLine,
            Output(() => ConsoleProDebug.LogToFilter("loaded", "Audio")));
        Assert.Equal("fps : 60\nCPAPI:{\"cmd\":\"Watch\" \"name\":\"fps\"}" + Environment.NewLine,
            Output(() => ConsoleProDebug.Watch("fps", "60")));
    }
}
