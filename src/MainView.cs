/*
 * Drives the session editor. Button handlers open file panels, and picked files flow into a
 * working folder under the persistent data path, which is emptied on new and on load. Picked audio
 * is test-loaded, copied into the session's subfolder, and then referred to by file name only.
 * Saving writes the model as a .mmmcore file and zips the working folder, and loading accepts that
 * zip or a raw core file. Sending hands this view to the MMMServer, which can then update the
 * status fields and buttons.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using FileBrowserNameSpace;
using MMMNetwork;
using MarkLight;
using MarkLight.Views.UI;
using UnityEngine;
using UnityToolbag;
using Button = MarkLight.Views.UI.Button;

public class MainView : MarkLight.Views.UI.UIView, IMainView {
    /// <summary>
    /// Holds the edited SessionModel; it is created in Initialize and replaced through the
    /// CurrentSession setter.
    /// </summary>
    public _SessionModel _CurrentSession;
    /// <summary>
    /// Reading this first copies the four bound UI strings into the model, so the model's text
    /// fields are current only at a read; setting it swaps the model and queues SyncUI to copy the
    /// other way.
    /// </summary>
    public SessionModel CurrentSession {
        get {
            _CurrentSession.Value.Title = Title.Value;
            _CurrentSession.Value.Description = Description.Value;
            _CurrentSession.Value.AudioFile = AudioFile.Value;
            _CurrentSession.Value.Subliminals = Subliminals.Value;

            return _CurrentSession.Value;
        }
        set {
            _CurrentSession.Value = value;
            Dispatcher.InvokeAsync(SyncUI);
        }
    }
    public MarkLight._string Title;

    public MarkLight._string Description;


    public MarkLight._string AudioFile;

    public MarkLight._string Subliminals;
    public MarkLight._string TransmissionStatus;
    public MarkLight._string NetworkStatus;


    public Group SessionInfosGroup;
    public Group TransferInfosGroup;


    public ViewSwitcher MyContentViewSwitcher;

    public SessionModel _CurrySession = new SessionModel();

    /// <summary>
    /// Root of the working folder, persistentDataPath + "/temp/", set on the first ResetTempFolder
    /// call; the trailing slash lets names be appended directly.
    /// </summary>
    private string temporarysessionPath;
    /// <summary>
    /// Name of the asset subfolder and base name of the core file; "unnamed" until a save or load
    /// takes it from the chosen file.
    /// </summary>
    private string sessionName;

    public Button TransmissionButtonCancel;

    public Button TransmissionButtonDone;

    [Serializable]
    public class _SessionModel : ViewField<SessionModel> { }

    /// <summary>
    /// Must run before any handler, since the save and audio-copy paths build paths from
    /// temporarysessionPath, which ResetTempFolder sets here.
    /// </summary>
    public override void Initialize() {
        base.Initialize();
        this._CurrentSession = new _SessionModel();
        _CurrentSession.Value = new SessionModel();
        ResetTempFolder();
        sessionName = "unnamed";
    }

    void SyncUI() {

        Title.Value = _CurrentSession.Value.Title;
        Description.Value = _CurrentSession.Value.Description;
        AudioFile.Value = _CurrentSession.Value.AudioFile;
        Subliminals.Value = _CurrentSession.Value.Subliminals;
    }
    void OnClickSend()
    {
        Debug.Log("OnClickSend");
        var targetDir = Application.persistentDataPath;
        // The callback sends the picked file, not the session being edited, so unsaved edits are
        // not transmitted.
        FileBrowser.OpenFilePanel("Open file Title", Environment.GetFolderPath(Environment.SpecialFolder.Desktop), new string[] { "mmm" }, null, (canceled, filePath) => {
            if (canceled) {
                Debug.Log("[Open File] Canceled");
                return;
            } else {
                Debug.Log("[Open File] Selected file: " + filePath);
                LoadSessionForSending(filePath, targetDir);
            }
        });
    }

    /// <summary>
    /// Only Title goes into the model here; the other text fields are reset on the bound strings
    /// and reach the model at the next CurrentSession read, while model fields without a UI string
    /// keep their previous values.
    /// </summary>
    void OnClickNew() {
        Debug.Log("OnClickNew");
        ResetTempFolder();

        sessionName = "unnamed";
        SessionModel newSession = new SessionModel {
            Title = "Title...",
            Description = "Description..."

        };
        CurrentSession.Title = newSession.Title;
        _CurrySession = newSession;
        Title.Value = newSession.Title;
        Description.Value = newSession.Description;
        AudioFile.Value = string.Empty;
        Subliminals.Value = string.Empty;

    }

    void OnClickLoad() {
        Debug.Log("OnClickLoad");


        FileBrowser.OpenFilePanel("Open file Title", Environment.GetFolderPath(Environment.SpecialFolder.Desktop), new string[] { "mmm" }, null, (canceled, filePath) => {
            if (canceled) {
                Debug.Log("[Open File] Canceled");
                return;
            } else {
                Debug.Log("[Open File] Selected file: " + filePath);
                LoadSession(filePath);
            }
        });
    }

    void OnClickSave() {
        Debug.Log("OnClickSave");
    }

    void OnClickSaveAs() {
        Debug.Log("OnClickSaveAs");

        FileBrowser.SaveFilePanel("Save file Title", "Type here your message...", Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "New Session", new string[] { "mmm" }, null, (canceled, filePath) => {
            if (canceled) {
                Debug.Log("[Save File] Canceled");
                return;
            } else {
                SaveSession(filePath);
            }
        });
    }

    void OnClickSelectAudio() {
        Debug.Log("OnClickSelectAudio");

        FileBrowser.OpenFilePanel("Open file Title", Environment.GetFolderPath(Environment.SpecialFolder.Desktop), new string[] { "ogg", "mp3", "wav" }, null, (canceled, filePath) => {
            if (canceled) {
                Debug.Log("[Open File] Canceled");
                return;
            } else {
                Debug.Log("[Open File] Selected file: " + filePath);
                LoadAudiofile(filePath);

            }
        });
    }

    /// <summary>
    /// The full source path is stored first because both queued steps read it from the model, and
    /// they are queued in this order.
    /// </summary>
    private void LoadAudiofile(string filePath) {
        _CurrentSession.Value.AudioFile = filePath;
        Dispatcher.InvokeAsync(LoadAudioForVerificationAndInfo);

        Dispatcher.InvokeAsync(SyncUI);
    }

    /// <summary>
    /// Picks a loader by lower-cased extension: "Track.MP3" gives ".mp3" and goes through
    /// RuntimeAudioClipLoader, while a name without an extension gives "" and ends in default, so
    /// nothing is copied.
    /// </summary>
    private void LoadAudioForVerificationAndInfo() {

        var extension = Path.GetExtension(_CurrentSession.Value.AudioFile);
        if (extension == null) {
            return;
        }
        switch (extension.ToLowerInvariant()) {
            case ".ogg":
                StartCoroutine(loadOggClip(_CurrentSession.Value.AudioFile));
   
                break;

            case ".mp3":
                LoadAudioClipViaRuntimeAudioClipLoaderAndProceed(_CurrentSession.Value.AudioFile);

                break;

            case ".wav":
                // audioFile is fine
                LoadAudioClipViaRuntimeAudioClipLoaderAndProceed(_CurrentSession.Value.AudioFile);
                break;

            default:
                Debug.Log("unsupported file type: " + extension);
                break;
        }

    }

    private void LoadAudioClipViaRuntimeAudioClipLoaderAndProceed(string audioFilePath) {

        AudioClip myAudioClip = RuntimeAudioClipLoader.Manager.Load(audioFilePath, false, true, true);
        // A failed load stops here, so nothing is copied and the model keeps the full source path.
        if (myAudioClip == null) {

            Debug.LogError("could not load " + audioFilePath);
            return;
        }
        float fileLength = myAudioClip.length;
        Debug.Log("loaded file " + _CurrentSession.Value.AudioFile + " successfully, length is: " + fileLength);
        Dispatcher.InvokeAsync(CopyAudioFileAndUpdateSessionModel);
    }
    /// <summary>
    /// Turns the local path into a file URL through Uri, then yields on the request until the clip
    /// is ready to play; only after that is the copy queued.
    /// </summary>
    private System.Collections.IEnumerator loadOggClip(string filepath) {

        Uri uri = new Uri(filepath);
        string url = uri.AbsoluteUri;
        Debug.Log("trying to load OGG at " + url);

        WWW request = new WWW(url);

        AudioClip clip = request.GetAudioClipCompressed(false);
        while (!clip.isReadyToPlay) {
            yield return request;
        }
        float fileLength = clip.length;
        Debug.Log("loaded file " + _CurrentSession.Value.AudioFile + " successfully, length is: " + fileLength);
        Dispatcher.InvokeAsync(CopyAudioFileAndUpdateSessionModel);
    }

    /// <summary>
    /// Copies the source audio into the session subfolder, overwriting a same-named file, then
    /// keeps only the bare name. For example, with sessionName "unnamed", C:/music/a.ogg lands in
    /// temp/unnamed/a.ogg and the model keeps "a.ogg".
    /// </summary>
    private void CopyAudioFileAndUpdateSessionModel() {

        if (!Directory.Exists(temporarysessionPath + sessionName)) {

            Directory.CreateDirectory(temporarysessionPath + sessionName);
        }

        string fullPath = temporarysessionPath + sessionName + "/" + Path.GetFileName(_CurrentSession.Value.AudioFile);

        File.Copy(_CurrentSession.Value.AudioFile, fullPath, true);
        _CurrentSession.Value.AudioFile = Path.GetFileName(_CurrentSession.Value.AudioFile);
        // Update UI
        SyncUI();
    }

    /// <summary>
    /// The order matters: the subfolder is renamed to the archive's name, loose files in the temp
    /// root are deleted, the new core file is written there, and only then is the temp folder
    /// zipped. Saving to D:/x/Calm.mmm from "unnamed" moves temp/unnamed to temp/Calm and writes
    /// temp/Calm.mmmcore.
    /// </summary>
    private void SaveSession(string filePath) {
        Debug.Log("trying to save to: " + filePath);
        if (File.Exists(filePath)) {
            File.Delete(filePath);
        }
        string newSessionName = Path.GetFileNameWithoutExtension(filePath);
        Debug.Log("newSessionName: " + newSessionName);

        // Ensures the Directory.Move below has a source even if no audio was ever copied.
        if (!Directory.Exists(temporarysessionPath + sessionName)) {

            Directory.CreateDirectory(temporarysessionPath + sessionName);
        }

        if (!sessionName.Equals(newSessionName)) {
            // session name has changed -> rename folder
            Debug.Log("renaming " + temporarysessionPath + sessionName + " to " + temporarysessionPath + newSessionName);
            Directory.Move(temporarysessionPath + sessionName, temporarysessionPath + newSessionName);
            sessionName = newSessionName;
        }

        //remove all files that should NOT go into the archive and came along from an opened session file:
        RemoveAllUnwantedFilesIn(temporarysessionPath);

        // The core name follows the archive name; LoadSession relies on this to find the unpacked
        // core file.
        string fullFileName = newSessionName + ".mmmcore";
        BinaryFormatter bf = new BinaryFormatter();
        FileStream file = File.Create(temporarysessionPath + fullFileName);
        Session currentSessionData = CurrentSession.CreateSessionData();

        bf.Serialize(file, currentSessionData);
        file.Close();

        //Create and Saving Zip
        lzip.compressDir(temporarysessionPath, 3, filePath, true, null, false);

    }

    /// <summary>
    /// Deletes only files directly inside path; subfolders, including the session's asset folder,
    /// are kept.
    /// </summary>
    void RemoveAllUnwantedFilesIn(string path) {
        System.IO.DirectoryInfo di = new DirectoryInfo(path);
        foreach (FileInfo file in di.GetFiles()) {
            file.Delete();
        }
    }

    /// <summary>
    /// A direct deserialize that succeeds marks a raw core file, which is copied into the temp
    /// root; any exception is taken to mean a zip, which is unpacked there. Either way the core
    /// file is then read from the temp root.
    /// </summary>
    private void LoadSession(string filePath) {
        //for name == directory name
        sessionName = Path.GetFileNameWithoutExtension(filePath);

        //for reading core binary file
        string fullFileName = Path.GetFileName(filePath);

        ResetTempFolder();

        // is the file a zip archive or a raw core file?
        BinaryFormatter bf = new BinaryFormatter { Binder = new SessionFileBinder() };
        FileStream file = File.Open(filePath, FileMode.Open);

        bool success = false;
        try {
            Session savedData = (Session)bf.Deserialize(file);
            success = true; //if no exception: read was successful -> it must be a raw core file
        } catch (Exception) {
            //good, we got an Exception because the file doesnt contain serialized Session object, so we apparently got a zip file and can decompress it
        }
        file.Close();


        if (success) {
            try {
                File.Copy(filePath, temporarysessionPath + fullFileName, true);
                // A raw core file brings no assets, so an empty subfolder named after the session
                // is created for later audio.
                Directory.CreateDirectory(temporarysessionPath + sessionName);
            } catch (Exception e) {
                Debug.LogError(e);
            }
        } else {
            int[] testResult = new int[1];
            lzip.decompress_File(filePath, temporarysessionPath, testResult, null, null, null);

            // An archive saved as Calm.mmm holds Calm.mmmcore, so appending "core" to "Calm.mmm"
            // names the file to read; this needs the archive to keep the name SaveSession gave it.
            fullFileName += "core";
        }





        string read_path = temporarysessionPath + fullFileName;

        bf = new BinaryFormatter { Binder = new SessionFileBinder() };
        file = File.Open(read_path, FileMode.Open);
        Session sessionData;
        try {
            sessionData = (Session)bf.Deserialize(file);
        } finally {
            file.Close();
        }
        SessionModel CurrentSessionFromLoadingCore = new SessionModel();
        CurrentSessionFromLoadingCore.LoadSessionFromData(sessionData);
        CurrentSession = CurrentSessionFromLoadingCore;

    }

    /// <summary>
    /// Sets the path on the first call only, then empties the folder of files and subfolders, or
    /// creates it if absent.
    /// </summary>
    void ResetTempFolder() {

        if (temporarysessionPath == null) {
            temporarysessionPath = Application.persistentDataPath + "/temp/";
        }

        if (Directory.Exists(temporarysessionPath)) {
            Debug.Log("cleaning " + temporarysessionPath);
            CleanFolder(temporarysessionPath);
        } else {
            Debug.Log("creating " + temporarysessionPath);
            Directory.CreateDirectory(temporarysessionPath);
        }
    }

    void CleanFolder(string path) {
        System.IO.DirectoryInfo di = new DirectoryInfo(path);

        foreach (FileInfo file in di.GetFiles()) {
            file.Delete();
        }
        foreach (DirectoryInfo dir in di.GetDirectories()) {
            dir.Delete(true);
        }
    }

    /// <summary>
    /// Copies the picked file unchanged to persistentDataPath/TransmittableSession.mmm, replacing
    /// any earlier copy; the network step is queued only if the copy succeeds.
    /// </summary>
    void LoadSessionForSending(string filePath, string targetFolder) {

        var targetPath = targetFolder + "/TransmittableSession.mmm";
        if (File.Exists(targetPath)) {
            File.Delete(targetPath);
        }
        Debug.Log("Copy from " + filePath + "to " + targetPath);

        try {
            File.Copy(filePath, targetPath, true);
            Debug.Log("Copy complete");
            Dispatcher.InvokeAsync(EstablishNetwork);
        } catch (Exception e) {
            Debug.LogError(e);
        }


    }

    /// <summary>
    /// Shows the switcher's second view and passes this view to the first MMMServer found, so that
    /// server can call the status and transmission methods below.
    /// </summary>
    public void EstablishNetwork() {
        MyContentViewSwitcher.SwitchTo(1, true);

        GameObject.FindObjectOfType<MMMServer>().SearchForClient(this);
    }

    public void UpdateTransmissionStatus(string status) {
        TransmissionStatus.Value = status;

        Debug.Log(status);

    }

    /// <summary>
    /// Done and cancel are switched as a pair, so exactly one is visible after either call.
    /// </summary>
    public void SetTransmissionDone() {
        TransmissionButtonCancel.IsVisible.Value = false;
        TransmissionButtonDone.IsVisible.Value = true;
    }

    public void SetTransmissionStarted() {
        TransmissionButtonCancel.IsVisible.Value = true;
        TransmissionButtonDone.IsVisible.Value = false;
    }

    /// <summary>
    /// Cancel and done both shut the server down and return to the switcher's first view.
    /// </summary>
    void OnClickTransmissionCancel() {
        StopMmmServer();

        MyContentViewSwitcher.SwitchTo(0, true);

    }

    void OnClickTransmissionDone() {
        StopMmmServer();
        MyContentViewSwitcher.SwitchTo(0, true);
    }

    private void StopMmmServer() {
        GameObject.FindObjectOfType<MMMServer>().ShutDown();
    }

    public void UpdateNetworkStatus(string status) {
        NetworkStatus.Value = status;

        Debug.Log(status);

    }
}
