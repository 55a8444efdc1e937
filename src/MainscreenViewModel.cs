/*
 * Runs the main editing screen for session files. The UI widgets hold the live session fields, and
 * CurrentSession copies values between them and a SessionModel in both directions. New, Load,
 * Save, Save As and Export Final each open a file dialog that remembers its last folder in
 * PlayerPrefs. They all work on a scratch folder under the persistent data path, which holds the
 * session's audio and subliminal pictures. Saving stages that folder with a serialized .mmmcore
 * file and zips both; loading unpacks into the scratch folder and opens either the core data or a
 * locked .mmmfinal descriptor. A separate send flow copies a chosen file and hands control to the
 * network server.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;
using FileBrowserNameSpace;
using MMMNetwork;
using RuntimeAudioClipLoader;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityToolbag;
using Object = UnityEngine.Object;

public class MainscreenViewModel : MonoBehaviour, IMainView
{
	[SerializeField] private GameObject CommonInfosRoot;

	[SerializeField] private GameObject TransmissionRoot;

	[SerializeField] private GameObject FeaturesRoot;

	[SerializeField] private TMP_InputField TitleInput;

	[SerializeField] private TMP_InputField DescriptionInput;

	[SerializeField] private TMP_InputField SubliminalsInput;

	[SerializeField] private SpiralChooser SpiralChooser;

	[SerializeField] private SessionIconHandler IconHandler;

	[SerializeField] private TMP_Text AudiofileLabel;

	[SerializeField] private TMP_Text NetworkStatusLabel;

	[SerializeField] private TMP_Text TransmissionStatusLabel;

	[SerializeField] private Button TransmissionButtonCancel;

	[SerializeField] private Button TransmissionButtonDone;

	[SerializeField] private TextScriptHandler TextScriptHandler;

	[SerializeField] private MindSyncOptionsHandler MindSyncOptionsHandler;

	[SerializeField] private Toggle LoopingToggle;

	[SerializeField] private PictureSubliminalsHandler SublimPicsHandler;

	[SerializeField] private SubliminalSettingsManager textSubliminalSettingsManager;

	[SerializeField] private SubliminalSettingsManager imageSubliminalSettingsManager;

	/// <summary>
	/// Decides which panels show and which fields can be edited; the value is kept in
	/// sessionLoadState and applied by UpdateGuiForSessionLoadState.
	/// </summary>
	private enum SessionLoadState
	{
		NO_SESSION_LOADED,
		NORMAL_SESSION_OPEN,
		FINAL_SESSION_LOADED
	}

	/// <summary>
	/// PlayerPrefs keys for the last folder used by each dialog; prefImagesPath is public, so code
	/// outside this class can read the same key.
	/// </summary>
	private const string prefSessionPath = "lastSessionPath";
	public const string prefImagesPath = "lastImagesPath";
	private const string prefAudioPath = "lastAudioPath";
	private SessionLoadState sessionLoadState = SessionLoadState.NO_SESSION_LOADED;

	private string _title;
	private string _description;
	private string _audiofile;
	private Sprite _iconSprite;
	private string _spiralPrefabName;
	private string _textScript;
	private bool _isLooping;
	private Session.MindSyncSettings _mindSyncSettings;
	private string _subliminals;
	private Session.SubliminalSettings _textSubliminalsSettings;
	private Session.SubliminalSettings _imageSubliminalsSettings;
	/// <summary>
	/// Scratch root ending in a slash, null until ResetTempFolder first runs; the session folder is
	/// this plus sessionName, e.g. ".../temp/unnamed".
	/// </summary>
	private string temporarysessionPath;
	private string sessionName;
	/// <summary>
	/// Path that Save writes to without a dialog; it is null for a new or finalized session, which
	/// sends Save to Save As.
	/// </summary>
	private string sessionFilePath;
	private SessionModel _currentSession;

	/// <summary>
	/// These properties share one pattern: the getter refreshes the backing field from its widget
	/// when the widget is assigned and otherwise returns the last cached value, and the setter
	/// caches the value and pushes it to the widget.
	/// </summary>
	public string Title {
		get {
			if (TitleInput) {
				_title = TitleInput.text;
			}

			return _title;
		}
		set {
			_title = value;
			if (TitleInput) {
				TitleInput.text = _title;
			}
		}
	}

	public string Description {
		get {
			if (DescriptionInput) {
				_description = DescriptionInput.text;
			}

			return _description;
		}
		set {
			_description = value;
			if (DescriptionInput) {
				DescriptionInput.text = _description;
			}
		}
	}

	/// <summary>
	/// AudioFile only mirrors into its label and never reads it back, so it returns whatever was
	/// last assigned.
	/// </summary>
	public string AudioFile {
		get => _audiofile;
		set {
			_audiofile = value;
			if (AudiofileLabel) {
				AudiofileLabel.text = _audiofile;
			}
		}
	}

	public Sprite IconSprite {
		get {
			if (IconHandler) {
				_iconSprite = IconHandler.GetIcon();
			}

			return _iconSprite;
		}
		set {
			_iconSprite = value;
			if (IconHandler) {
				IconHandler.SetIcon(_iconSprite);
			}
		}
	}

	public string SpiralPrefabName {
		get {
			if (SpiralChooser) {
				_spiralPrefabName = SpiralChooser.GetCurrentSpiralName();
			}

			return _spiralPrefabName;
		}
		set {
			_spiralPrefabName = value;
			if (SpiralChooser) {
				SpiralChooser.SetSpiral(_spiralPrefabName);
			}
		}
	}

	public string TextScript {
		get {
			if (TextScriptHandler) {
				_textScript = TextScriptHandler.GetText();
			}

			return _textScript;
		}
		set {
			_textScript = value;
			if (TextScriptHandler) {
				TextScriptHandler.SetText(_textScript);
			}
		}
	}

	public bool IsLooping {
		get {
			if (LoopingToggle) {
				_isLooping = LoopingToggle.isOn;
			}

			return _isLooping;
		}
		// Besides the toggle, the setter also tells the mind sync handler to adjust its options
		// for a looping or non-looping session.
		set {
			_isLooping = value;
			if (LoopingToggle) {
				LoopingToggle.isOn = _isLooping;
			}

			if (MindSyncOptionsHandler) {
				MindSyncOptionsHandler.SetOptionsForLoopingSession(_isLooping);
			}
		}
	}

	public Session.MindSyncSettings MindSyncSettings {
		get {
			if (MindSyncOptionsHandler) {
				_mindSyncSettings = MindSyncOptionsHandler.GetMindSyncSettings();
			}

			return _mindSyncSettings;
		}
		set {
			_mindSyncSettings = value;
			if (MindSyncOptionsHandler) {
				MindSyncOptionsHandler.SetMindSyncSettings(_mindSyncSettings);
			}
		}
	}

	public string Subliminals {
		get {
			if (SubliminalsInput) {
				_subliminals = SubliminalsInput.text;
			}

			return _subliminals;
		}
		set {
			_subliminals = value;
			if (SubliminalsInput) {
				SubliminalsInput.text = _subliminals;
			}
		}
	}

	public Session.SubliminalSettings TextSubliminalsSettings {
		get {
			if (textSubliminalSettingsManager) {
				_textSubliminalsSettings = textSubliminalSettingsManager.GetSettings();
			}

			return _textSubliminalsSettings;
		}
		set {
			_textSubliminalsSettings = value;
			if (textSubliminalSettingsManager) {
				textSubliminalSettingsManager.SetSettings(_textSubliminalsSettings);
			}
		}
	}

	public Session.SubliminalSettings ImageSubliminalsSettings {
		get {
			if (imageSubliminalSettingsManager) {
				_imageSubliminalsSettings = imageSubliminalSettingsManager.GetSettings();
			}

			return _imageSubliminalsSettings;
		}
		set {
			_imageSubliminalsSettings = value;
			if (imageSubliminalSettingsManager) {
				imageSubliminalSettingsManager.SetSettings(_imageSubliminalsSettings);
			}
		}
	}

	/// <summary>
	/// Reading first gathers every widget value into the model, so the returned object is ready to
	/// serialize; with no session it returns null without touching the widgets.
	/// </summary>
	public SessionModel CurrentSession {
		get {
			if (_currentSession == null) {
				return null;
			}

			// update settings onto session here, as this one will be serialized
			_currentSession.Title = Title;
			_currentSession.Description = Description;
			_currentSession.AudioFile = AudioFile;
			_currentSession.Subliminals = Subliminals;
			_currentSession.HypnoticEffect = SpiralPrefabName;
			_currentSession.MindSyncSettings = MindSyncSettings;
			_currentSession.IsLooping = IsLooping;
			_currentSession.IconSprite = IconSprite;
			_currentSession.TextScript = TextScript;
			_currentSession.TextSubliminalsSettings = TextSubliminalsSettings;
			_currentSession.ImageSubliminalsSettings = ImageSubliminalsSettings;
			return _currentSession;
		}
		// Writing stores the model and pushes each of its fields into the widgets through the
		// property setters above.
		set {
			_currentSession = value;
			Title = _currentSession.Title;
			Description = _currentSession.Description;
			AudioFile = _currentSession.AudioFile;
			Subliminals = _currentSession.Subliminals;
			SpiralPrefabName = _currentSession.HypnoticEffect;
			MindSyncSettings = _currentSession.MindSyncSettings;
			IsLooping = _currentSession.IsLooping;
			IconSprite = _currentSession.IconSprite;
			TextScript = _currentSession.TextScript;
			TextSubliminalsSettings = _currentSession.TextSubliminalsSettings;
			ImageSubliminalsSettings = _currentSession.ImageSubliminalsSettings;
		}
	}

	public void Start() {
		// we don't want to see this dialog when we start up the app
		TransmissionRoot.SetActive(false);
		UpdateGuiForSessionLoadState();
	}

	void UpdateGuiForSessionLoadState() {
		UpdateGuiForSessionLoadState(sessionLoadState);
	}

	/// <summary>
	/// The state is a parameter so EstablishNetwork can hide the panels without changing
	/// sessionLoadState, which the transmission buttons later use to restore the screen.
	/// </summary>
	void UpdateGuiForSessionLoadState(SessionLoadState loadState) {
		switch (loadState) {
			// Only hides the panels; the interactable flags keep whatever the last state set.
			case SessionLoadState.NO_SESSION_LOADED:
				CommonInfosRoot.SetActive(false);
				FeaturesRoot.SetActive(false);
				break;
			case SessionLoadState.NORMAL_SESSION_OPEN:
				CommonInfosRoot.SetActive(true);
				FeaturesRoot.SetActive(true);
				TitleInput.interactable = true;
				DescriptionInput.interactable = true;
				IconHandler.SetInteractable(true);
				break;
			// A finalized session can be viewed but not edited: features are hidden and title,
			// description and icon are locked.
			case SessionLoadState.FINAL_SESSION_LOADED:
				CommonInfosRoot.SetActive(true);
				FeaturesRoot.SetActive(false);
				TitleInput.interactable = false;
				DescriptionInput.interactable = false;
				IconHandler.SetInteractable(false);
				break;
			default:
				throw new ArgumentOutOfRangeException(nameof(loadState), loadState, null);
		}
	}

	public void OnClickNew() {
		Debug.Log("OnClickNew");
		// Empties the scratch folder, creating it on first use, so files from an earlier session
		// do not carry into "unnamed".
		ResetTempFolder();
		sessionName = "unnamed";
		sessionFilePath = null;
		SessionModel newSession = new SessionModel();
		newSession.Title = "Title...";
		newSession.Description = "Description...";
		Title = newSession.Title;
		Description = newSession.Description;
		Subliminals = string.Empty;
		CurrentSession = newSession;
		sessionLoadState = SessionLoadState.NORMAL_SESSION_OPEN;
		UpdateGuiForSessionLoadState();
		// The picture list is refreshed only while its panel is visible, so it now shows the
		// emptied folder.
		if (SublimPicsHandler && SublimPicsHandler.gameObject.activeInHierarchy && SublimPicsHandler.gameObject.activeSelf) {
			SublimPicsHandler.UpdateList();
		}
	}

	public void OnClickLoad() {
		// Opens in the last session folder, or the desktop on first use; the chosen folder is
		// stored before loading starts.
		var lastSessionPath = PlayerPrefs.GetString(prefSessionPath, Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
		FileBrowser.OpenFilePanel("Open file Title", lastSessionPath, new []{"mmm"}, null,
			(bool canceled, string filePath) => {
				if (canceled) {
					Debug.Log("[Open File] Canceled");
					return;
				}

				Debug.Log("[Open File] Selected file: " + filePath);
				PlayerPrefs.SetString(prefSessionPath, Path.GetDirectoryName(filePath));
				LoadSession(filePath);
			});
	}

	public void OnClickSave() {
		Debug.Log("OnClickSave");
		// A session that was never saved, or a finalized one, has no path, so Save falls back to
		// the Save As dialog.
		if (sessionFilePath == null) {
			OnClickSaveAs();
			return;
		}

		SaveSession(sessionFilePath);
	}

	public void OnClickSaveAs() {
		Debug.Log("OnClickSaveAs");
		var lastSessionPath = PlayerPrefs.GetString(prefSessionPath, Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
		FileBrowser.SaveFilePanel("Save file Title", "Type here your message...", lastSessionPath, "New Session", new []{"mmm"}, null,
			(bool canceled, string filePath) => {
				if (canceled) {
					Debug.Log("[Save File] Canceled");
					return;
				}

				PlayerPrefs.SetString(prefSessionPath, Path.GetDirectoryName(filePath));
				SaveSession(filePath);
				// Recorded after saving, so later Save calls write here without asking.
				sessionFilePath = filePath;
			});
	}

	public void OnClickExportFinal() {
		Debug.Log("OnClickExportFinal");
		var lastSessionPath = PlayerPrefs.GetString(prefSessionPath, Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
		FileBrowser.SaveFilePanel("Save file Title", "Type here your message...", lastSessionPath, "New Session", new []{"mmm"}, null,
			(bool canceled, string filePath) => {
				if (canceled) {
					Debug.Log("[Save File] Canceled");
					return;
				}

				PlayerPrefs.SetString(prefSessionPath, Path.GetDirectoryName(filePath));
				// Export leaves sessionFilePath unchanged, so Save keeps writing to the editable
				// file rather than the exported one.
				ExportFinalSession(filePath);
			});
	}

	public void OnClickSelectAudio() {
		var lastAudioPath = PlayerPrefs.GetString(prefAudioPath, Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
		FileBrowser.OpenFilePanel("Open file Title", lastAudioPath, new []{"ogg", "mp3", "wav"}, null,
			(bool canceled, string filePath) => {
				if (canceled) {
					Debug.Log("[Open File] Canceled");
					return;
				}

				PlayerPrefs.SetString(prefAudioPath, Path.GetDirectoryName(filePath));
				LoadAudiofile(filePath);
			});
	}

	private void LoadAudiofile(string filePath) {
		// For a while the model holds the full source path; the label changes only after the clip
		// loads and the file is copied, when the path is cut to a bare name.
		_currentSession.AudioFile = filePath;
		Dispatcher.InvokeAsync(LoadAudioForVerificationAndInfo);
	}

	private void LoadAudioForVerificationAndInfo() {
		string extension = Path.GetExtension(_currentSession.AudioFile);
		// GetExtension returns null only for a null path; a path with no extension falls to the
		// default branch.
		if (extension == null) {
			return;
		}

		// Lowercasing lets ".MP3" or ".Wav" match. Ogg loads through a WWW coroutine, while mp3
		// and wav load at once through the runtime clip loader; other types are only logged and
		// are never copied.
		switch (extension.ToLowerInvariant()) {
			case ".ogg":
				StartCoroutine(loadOggClip(_currentSession.AudioFile));
				break;
			case ".mp3":
				LoadAudioClipViaRuntimeAudioClipLoaderAndProceed(_currentSession.AudioFile);
				break;
			case ".wav":
				LoadAudioClipViaRuntimeAudioClipLoaderAndProceed(_currentSession.AudioFile);
				break;
			default:
				Debug.Log("unsupported file type: " + extension);
				break;
		}
	}

	private void LoadAudioClipViaRuntimeAudioClipLoaderAndProceed(string audioFilePath) {
		// The clip is loaded only to check that the file decodes and to log its length; it is not
		// kept.
		AudioClip clip = Manager.Load(audioFilePath, true, true, true);
		if (clip == null) {
			Debug.LogError("could not load " + audioFilePath);
			return;
		}

		float length = clip.length;
		Debug.Log("loaded file " + _currentSession.AudioFile + " successfully, length is: " + length);
		Dispatcher.InvokeAsync(CopyAudioFileAndUpdateSessionModel);
	}

	IEnumerator loadOggClip(string filepath) {
		var uri = new System.Uri(filepath);
		var path = uri.AbsoluteUri;
		Debug.Log($"trying to load OGG at {path}");

		WWW www = new WWW(path);
		AudioClip clip = www.GetAudioClipCompressed();
		// Yields until the compressed clip can play; only then is the file treated as valid and
		// copied.
		while (!clip.isReadyToPlay) {
			yield return www;
		}

		float length = clip.length;
		Debug.Log("loaded file " + _currentSession.AudioFile + " successfully, length is: " + length);
		Dispatcher.InvokeAsync(CopyAudioFileAndUpdateSessionModel);
	}

	/// <summary>
	/// Copies the chosen audio into the scratch session folder, overwriting a file of the same
	/// name, so the next save packs it; the model then keeps only the file name, e.g.
	/// "D:/music/track.mp3" becomes "track.mp3".
	/// </summary>
	private void CopyAudioFileAndUpdateSessionModel() {
		if (!Directory.Exists(temporarysessionPath + sessionName)) {
			Directory.CreateDirectory(temporarysessionPath + sessionName);
		}

		var targetPath = temporarysessionPath + sessionName + "/" + Path.GetFileName(_currentSession.AudioFile);
		File.Copy(_currentSession.AudioFile, targetPath, true);
		_currentSession.AudioFile = Path.GetFileName(_currentSession.AudioFile);
		AudioFile = _currentSession.AudioFile;
	}

	/// <summary>
	/// Copies each picture into the sublimpics subfolder, creating both folders as needed; files
	/// are keyed by name alone, so of two sources named "a.png" only the last copied remains.
	/// </summary>
	public void CopyImagesToSession(string[] filePaths) {
		if (!Directory.Exists(temporarysessionPath + sessionName)) {
			Directory.CreateDirectory(temporarysessionPath + sessionName);
		}

		if(!Directory.Exists(temporarysessionPath + sessionName + "/sublimpics")) {
			Directory.CreateDirectory(temporarysessionPath + sessionName + "/sublimpics");
		}

		for(int i = 0; i < filePaths.Length; i++) {
			var targetPath = temporarysessionPath + sessionName + "/sublimpics/" + Path.GetFileName(filePaths[i]);
			File.Copy(filePaths[i], targetPath, true);
		}

	}

	/// <summary>
	/// Returns full paths of the scratch pictures, or an empty array when the session or picture
	/// folder does not exist yet, as before any picture is added.
	/// </summary>
	public string[] GetSublimPictures() {
		var fullFilePaths = new List<string>();
		if (!Directory.Exists(temporarysessionPath + sessionName) || !Directory.Exists(temporarysessionPath + sessionName + "/sublimpics")) { //Check if the Directory exists
			return fullFilePaths.ToArray();
		}
		fullFilePaths.AddRange(Directory.GetFiles(temporarysessionPath + sessionName + "/sublimpics"));
		return fullFilePaths.ToArray();
	}

	public void RemoveSubliminalPicture(string pictureName) {
		if (!Directory.Exists(temporarysessionPath + sessionName)
		    || !Directory.Exists(temporarysessionPath + sessionName + "/sublimpics")) {
			Debug.LogError("SubliminalPictures path not existing?! " + temporarysessionPath + sessionName + "/sublimpics");
			return;
		}

		// Only the file name part is used, so a full path from GetSublimPictures and a bare name
		// remove the same scratch copy.
		File.Delete(temporarysessionPath + sessionName + "/sublimpics/" + Path.GetFileName(pictureName));
	}

	public void OnClickSelectIcon() {
		Debug.Log("OnClickSelectIcon");
		var lastImagesPath = PlayerPrefs.GetString(prefImagesPath, Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
		FileBrowser.OpenFilePanel("Add Icon", lastImagesPath, new []{"png", "jpg"}, null,
			(bool canceled, string filePath) => {
				if (canceled) {
					Debug.Log("[Open File] Canceled");
					return;
				}

				PlayerPrefs.SetString(prefImagesPath, Path.GetDirectoryName(filePath));
				LoadIconfile(filePath);
			});
	}

	void LoadIconfile(string filePath) {
		byte[] imageBuffer = File.ReadAllBytes(filePath);
		Texture2D texture = new Texture2D(64, 64, TextureFormat.ARGB32, false);
		// LoadImage replaces the 64x64 placeholder size with the decoded image's own size, so the
		// sprite rect below covers the whole picture, with its pivot at the lower left corner.
		texture.LoadImage(imageBuffer);

		Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), Vector2.zero);
		IconSprite = sprite;
	}

	public void OnClickClearIcon() {
		IconSprite = null;
	}

	/// <summary>
	/// Saves in stages. The scratch session folder is copied under "saving/&lt;new name&gt;", the
	/// model is serialized beside it as "&lt;new name&gt;.mmmcore", the whole staging folder is
	/// zipped to filePath, and staging is deleted. The scratch folder keeps its current name; only
	/// the staged copy takes the name from filePath, e.g. saving as "Relax.mmm" stages
	/// "saving/Relax/" and "saving/Relax.mmmcore".
	/// </summary>
	void SaveSession(string filePath) {
		var newSessionName = Path.GetFileNameWithoutExtension(filePath);
		Debug.Log("newSessionName: " + newSessionName);
		// Makes sure there is a folder to copy even when no audio or picture was added, because
		// DirectoryCopy throws on a missing source.
		if (!Directory.Exists(temporarysessionPath + sessionName)) {
			Directory.CreateDirectory(temporarysessionPath + sessionName);
		}

		string saveFilePath = Application.persistentDataPath + "/saving/";
		// Staging starts empty so files from an earlier save are not packed again.
		if (Directory.Exists(saveFilePath)) Directory.Delete(saveFilePath, true);
		Directory.CreateDirectory(saveFilePath);

		Debug.Log($"renaming {temporarysessionPath + sessionName} to {temporarysessionPath + newSessionName}");

		DirectoryCopy(temporarysessionPath + sessionName, saveFilePath + newSessionName, true);

		string copiedDataFilename = newSessionName + ".mmmcore";
		// serialize
		// Using BinaryFormatter
		BinaryFormatter bf = new BinaryFormatter();
		//Create empty file
		FileStream file = File.Create(saveFilePath + copiedDataFilename);
		try {
			// serialize session data and save to file;
			Session dataToSave = CurrentSession.CreateSessionData();

			bf.Serialize(file, dataToSave);
		} finally {
			file.Close();
		}

		Debug.Log("trying to save to: " + filePath);
		// Any existing file at the target is removed first, so the archive is written fresh.
		if (File.Exists(filePath)) {
			File.Delete(filePath);
		}

		lzip.compressDir(saveFilePath, 3, filePath, true, null, false);

		if (Directory.Exists(saveFilePath)) Directory.Delete(saveFilePath, true);
	}

	//Copy dir
	private static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs) {
		// Get the subdirectories for the specified directory.
		DirectoryInfo dir = new DirectoryInfo(sourceDirName);

		if (!dir.Exists) {
			throw new DirectoryNotFoundException(
				"Source directory does not exist or could not be found: "
				+ sourceDirName);
		}

		DirectoryInfo[] dirs = dir.GetDirectories();

		// If the destination directory doesn't exist, create it.
		if (!Directory.Exists(destDirName)) {
			Directory.CreateDirectory(destDirName);
		}

		// Get the files in the directory and copy them to the new location.
		FileInfo[] files = dir.GetFiles();
		foreach (FileInfo file in files) {
			string temppath = Path.Combine(destDirName, file.Name);
			file.CopyTo(temppath, true);
		}

		// If copying subdirectories, copy them and their contents to new location.
		if (copySubDirs) {
			// Recurses with the same flag, so the whole tree below the source is copied; files
			// already at the destination are overwritten.
			foreach (DirectoryInfo subdir in dirs) {
				string temppath = Path.Combine(destDirName, subdir.Name);
				DirectoryCopy(subdir.FullName, temppath, copySubDirs);
			}
		}
	}

	/// <summary>
	/// Deletes the files directly inside path but leaves its subfolders and their contents.
	/// </summary>
	void RemoveAllUnwantedFilesIn(string path) {
		DirectoryInfo directory = new DirectoryInfo(path);
		FileInfo[] files = directory.GetFiles();
		foreach (FileInfo file in files) {
			file.Delete();
		}
	}

	/// <summary>
	/// Handles two layouts: an older one in which the .mmm file is itself a serialized Session, and
	/// a zip holding the session folder plus a .mmmcore or .mmmfinal file. The first
	/// deserialization only probes the format; any exception means the file is treated as a zip.
	/// </summary>
	void LoadSession(string filePath) {
		sessionName = Path.GetFileNameWithoutExtension(filePath);
		string temporaryDataname = Path.GetFileName(filePath);
		ResetTempFolder();

		BinaryFormatter bf = new BinaryFormatter { Binder = new SessionFileBinder() };
		FileStream coreFile = File.Open(filePath, FileMode.Open);
		bool isOldFile = false;
		try {
			Session oldSessionData = (Session) bf.Deserialize(coreFile);
			isOldFile = true;
		} catch (Exception) {
		}

		coreFile.Close();

		if (isOldFile) {
			try {
				// keeping old file format
				File.Copy(filePath, temporarysessionPath + temporaryDataname + "core", true);
				Directory.CreateDirectory(temporarysessionPath + sessionName);
			} catch (Exception e) {
				Debug.LogError(e);
			}
		} else {
			// try to decompress first
			int[] out_size = new int[1];

			// Unpacks straight into the scratch folder, recreating the staged layout: the session
			// folder with its .mmmcore, or a .mmmfinal for an exported file.
			lzip.decompress_File(filePath, temporarysessionPath, out_size, null, null, null);
			temporaryDataname += "core";
			if (SublimPicsHandler && SublimPicsHandler.gameObject.activeInHierarchy && SublimPicsHandler.gameObject.activeSelf) {
				SublimPicsHandler.UpdateList();
			}
		}

		string datafilename = FindCoreFileInPath(temporarysessionPath);
		bool notFound = !File.Exists(datafilename);
		// With no .mmmcore present, the file is opened as a finalized session instead.
		if (notFound) {
			OpenFinalizedSession(FindFinalFileInPath(temporarysessionPath));
			return;
		}

		// data is there	
		bf = new BinaryFormatter { Binder = new SessionFileBinder() };
		coreFile = File.Open(datafilename, FileMode.Open);
		Session sessionData;
		try {
			sessionData = (Session) bf.Deserialize(coreFile);
		} finally {
			coreFile.Close();
		}

		SessionModel newSession = new SessionModel();
		newSession.LoadSessionFromData(sessionData);
		CurrentSession = newSession;
		sessionLoadState = SessionLoadState.NORMAL_SESSION_OPEN;
		UpdateGuiForSessionLoadState();
		// Remembered so that Save overwrites the file that was just loaded.
		sessionFilePath = filePath;
	}

	string FindFinalFileInPath(string targetFolder) {
		return FindFileOfTypeInPath(".mmmfinal", targetFolder);
	}

	string FindCoreFileInPath(string targetFolder) {
		return FindFileOfTypeInPath(".mmmcore", targetFolder);
	}

	/// <summary>
	/// Keeps files whose extension matches exactly and case-sensitively, so ".MMMCORE" is skipped,
	/// and returns the last match joined to targetFolder with a slash.
	/// </summary>
	string FindFileOfTypeInPath(string filetype, string targetFolder) {
		string foundfilenamedata = string.Empty;
		string[] files = FileManagement.ListFiles(targetFolder, true, false);
		foreach (var file in files) {
			if (!filetype.Equals(Path.GetExtension(file))) {
				continue;
			}

			foundfilenamedata = targetFolder + "/" + file;
		}

		return foundfilenamedata;
	}

	/// <summary>
	/// A finalized session loads from its descriptor alone; sessionFilePath is cleared so Save asks
	/// for a new path, and the FINAL state locks editing.
	/// </summary>
	void OpenFinalizedSession(string finalDescription) {
		BinaryFormatter bf = new BinaryFormatter { Binder = new SessionFileBinder() };
		FileStream coreFile = File.Open(finalDescription, FileMode.Open);
		FinalSessionDescription sessionData;
		try {
			sessionData = (FinalSessionDescription) bf.Deserialize(coreFile);
		} finally {
			coreFile.Close();
		}

		SessionModel newSession = new SessionModel();
		newSession.LoadSessionFromFinalData(sessionData);
		CurrentSession = newSession;
		sessionFilePath = null;
		sessionLoadState = SessionLoadState.FINAL_SESSION_LOADED;
		UpdateGuiForSessionLoadState();
	}

	/// <summary>
	/// The scratch folder itself is kept and only emptied of both files and subfolders.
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
		DirectoryInfo directory = new DirectoryInfo(path);
		FileInfo[] files = directory.GetFiles();

		foreach (FileInfo file in files) {
			file.Delete();
		}

		DirectoryInfo[] dirs = directory.GetDirectories();

		foreach (DirectoryInfo d in dirs) {
			d.Delete(true);
		}
	}

	/// <summary>
	/// Order matters: SaveSession writes the normal archive to filepath, EncryptSession moves it
	/// aside and writes an encrypted copy, WriteFinalDescriptor writes the .mmmfinal beside it,
	/// ZipFinal packs the pieces, and the cleanup removes the intermediate files. Any other order
	/// would read a file that does not exist yet.
	/// </summary>
	void ExportFinalSession(string filepath) {
		SaveSession(filepath);
		EncryptSession(filepath);
		WriteFinalDescriptor(filepath);

		ZipFinal(filepath);

		CleanUpFinalizeTempFiles(filepath);
	}

	/// <summary>
	/// For "C:/s/Relax.mmm" this deletes "Relax.mmmm" (the plain archive), "Relax.mmmmm" (the
	/// encrypted copy) and "Relax.mmmfinal".
	/// </summary>
	private void CleanUpFinalizeTempFiles(string filepath) {
		string sessionName = Path.GetFileNameWithoutExtension(filepath);
		string finalPath = Path.GetDirectoryName(filepath) + "/" + sessionName + ".mmmfinal";
		File.Delete(filepath + "m");
		File.Delete(filepath + "mm");
		File.Delete(finalPath);
	}

	private void ZipFinal(string filepath) {
		string sessionName = Path.GetFileNameWithoutExtension(filepath);
		var finalPath = Path.GetDirectoryName(filepath) + "/" + sessionName + ".mmmfinal";
		// Both calls use compression level 0; the append flag is false on the first call and true
		// on the second, so the descriptor joins the archive that holds the encrypted data instead
		// of replacing it.
		lzip.compress_File(0, filepath, filepath + "mm", false, string.Empty, null, null, false);
		lzip.compress_File(0, filepath, finalPath, true, string.Empty, null, null, false);
	}

	static readonly byte[] key = new byte[] {0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00};

	private void EncryptSession(string filepath) {
		// The password is the current title plus a fixed eight-character suffix encoded in UTF-32
		// at four bytes per character, e.g. the title "Relax" gives 13 characters and 52 bytes.
		byte[] password = Encoding.UTF32.GetBytes(CurrentSession.Title + "MindMelt");

		// Moving the plain archive aside frees filepath for the archive that ZipFinal builds.
		File.Move(filepath, filepath + "m");
		byte[] data = File.ReadAllBytes(filepath + "m");
		File.WriteAllBytes(filepath + "mm", FileManagement.Encrypt(data, password));
	}

	private void WriteFinalDescriptor(string filepath) {
		// Built from fresh widget values through CurrentSession and written beside the target as
		// "<name>.mmmfinal"; LoadSession opens this file when a loaded archive has no core data.
		FinalSessionDescription finalDescription = new FinalSessionDescription(CurrentSession.CreateSessionData());

		string sessionName = Path.GetFileNameWithoutExtension(filepath);
		var finalPath = Path.GetDirectoryName(filepath) + "/" + sessionName + ".mmmfinal";
		// serialize
		// Using BinaryFormatter
		BinaryFormatter bf = new BinaryFormatter();
		//Create empty file
		FileStream coreFile = File.Create(finalPath);
		// serialize the final description and save to file;
		bf.Serialize(coreFile, finalDescription);
		coreFile.Close();
	}

	public void OnClickSend() {
		Debug.Log("OnClickSend");
		var targetFolder = Application.persistentDataPath;
		// This dialog always starts on the desktop and stores no folder in PlayerPrefs; the chosen
		// file is copied to a fixed name in the persistent data folder.
		FileBrowser.OpenFilePanel("Open file Title", Environment.GetFolderPath(Environment.SpecialFolder.Desktop), new []{"mmm"}, null,
			(bool canceled, string filePath) => {
				if (canceled) {
					Debug.Log("[Open File] Canceled");
					return;
				}

				Debug.Log("[Open File] Selected file: " + filePath);
				LoadSessionForSending(filePath, targetFolder);
			});
	}

	void LoadSessionForSending(string filePath, string targetFolder) {
		// A fixed name, so each send replaces the previous copy; a failed copy is logged and stops
		// the flow before any network step.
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
	/// Only the panels are hidden; sessionLoadState is unchanged, so cancel and done can restore
	/// the screen as it was.
	/// </summary>
	public void EstablishNetwork() {
		// hide main panels before starting the network
		UpdateGuiForSessionLoadState(SessionLoadState.NO_SESSION_LOADED);

		TransmissionRoot.SetActive(true);
		TransmissionButtonCancel.gameObject.SetActive(true);
		TransmissionButtonDone.gameObject.SetActive(false);
		// Hands this view to the first MMMServer found in the scene.
		FindObjectOfType<MMMServer>().SearchForClient(this);
	}

	public void UpdateTransmissionStatus(string status) {
		TransmissionStatusLabel.text = status;
		Debug.Log(status);
	}

	/// <summary>
	/// Only one of the two buttons shows at a time: cancel while a transmission runs, done once it
	/// finishes.
	/// </summary>
	public void SetTransmissionDone() {
		TransmissionButtonCancel.gameObject.SetActive(false);
		TransmissionButtonDone.gameObject.SetActive(true);
	}

	public void SetTransmissionStarted() {
		TransmissionButtonCancel.gameObject.SetActive(true);
		TransmissionButtonDone.gameObject.SetActive(false);
	}

	/// <summary>
	/// Cancel and done run the same steps: they shut the server down, restore the panels for the
	/// stored load state and close the dialog.
	/// </summary>
	public void OnClickTransmissionCancel() {
		StopMmmServer();

		// restore main panels after error
		UpdateGuiForSessionLoadState();
		TransmissionRoot.SetActive(false);
	}

	public void OnClickTransmissionDone() {
		StopMmmServer();

		// restore main panels after success
		UpdateGuiForSessionLoadState();
		TransmissionRoot.SetActive(false);
	}

	/// <summary>
	/// Stop any kind of transmission done
	/// </summary>
	private void StopMmmServer() {
		FindObjectOfType<MMMServer>().ShutDown();
	}

	public void UpdateNetworkStatus(string status) {
		NetworkStatusLabel.text = status;
		Debug.Log(status);
	}

	/// <summary>
	/// Accepts only +1 and -1; any other step throws, so UI bindings must pass exactly one of these
	/// values.
	/// </summary>
	public void IterateSpiral(int modifier) {
		switch (modifier) {
			case 1:
				SpiralChooser.NextSpiral();
				break;
			case -1:
				SpiralChooser.PreviousSpiral();
				break;
			default:
				throw new ArgumentOutOfRangeException(nameof(modifier), modifier, null);
		}
	}

	public void UpdateVisualsForLooping() {
		// Reads the toggle directly, so the options follow a click without going through the
		// IsLooping setter.
		MindSyncOptionsHandler.SetOptionsForLoopingSession(LoopingToggle.isOn);
	}
}
