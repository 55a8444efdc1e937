// Stand-in for the native file dialog (FileBrowserNameSpace), which is not on this machine:
// it prints the dialog and takes the chosen path from standard input; an empty line or the
// end of input cancels, and a relative path is taken from the start folder.
using System;
using System.IO;

namespace FileBrowserNameSpace
{
    public static class FileBrowser
    {
        public static void OpenFilePanel(string title, string startFolder, string[] extensions, string buttonText, Action<bool, string> onDone)
        {
            Ask(title, startFolder, extensions, onDone);
        }

        public static void SaveFilePanel(string title, string message, string startFolder, string defaultName, string[] extensions, string buttonText, Action<bool, string> onDone)
        {
            Console.WriteLine(message + " (default name: " + defaultName + ")");
            Ask(title, startFolder, extensions, onDone);
        }

        private static void Ask(string title, string startFolder, string[] extensions, Action<bool, string> onDone)
        {
            Console.WriteLine($"[{title}] in {startFolder}, types: {string.Join(", ", extensions)}; type a path, or an empty line to cancel:");
            string answer = Console.ReadLine();
            if (string.IsNullOrWhiteSpace(answer))
            {
                onDone(true, null);
                return;
            }
            onDone(false, Path.GetFullPath(Path.Combine(startFolder, answer.Trim())));
        }
    }
}
