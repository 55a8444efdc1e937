/*
 * Shows and edits the session's subliminal pictures. Adding opens a PNG/JPG file dialog that
 * starts in the folder remembered in player prefs, or on the desktop at first, then copies the
 * chosen file into the session through the view model and remembers its folder. Removing also goes
 * through the view model, and both redraw the list as one file name per line.
 */
using System;
using System.IO;
using System.Linq;
using FileBrowserNameSpace;
using UnityEngine;
using TMPro;

public class PictureSubliminalsHandler : MonoBehaviour
{
    [SerializeField] private MainscreenViewModel MainscreenViewModel;
    [SerializeField] private TMP_Text PictureList;

    public void UpdateList()
    {
        PictureList.text = string.Join("\n", MainscreenViewModel.GetSublimPictures().Select(Path.GetFileName));
    }

    public void OnClickAddPicture()
    {
        var lastImagesPath = PlayerPrefs.GetString(MainscreenViewModel.prefImagesPath, Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        FileBrowser.OpenFilePanel("Add Subliminal Picture", lastImagesPath, new []{"png", "jpg"}, null,
            (bool canceled, string filePath) => {
                if (canceled) {
                    Debug.Log("[Open File] Canceled");
                    return;
                }

                PlayerPrefs.SetString(MainscreenViewModel.prefImagesPath, Path.GetDirectoryName(filePath));
                MainscreenViewModel.CopyImagesToSession(new[] { filePath });
                UpdateList();
            });
    }

    public void OnClickRemovePicture(string pictureName)
    {
        MainscreenViewModel.RemoveSubliminalPicture(pictureName);
        UpdateList();
    }
}
