// The example host: plays the Unity player's part for the editor. It builds the scene in
// code, sets the serialized fields as Unity's scene loader does, calls Awake and Start,
// runs frames, and turns typed lines into clicks, typing and toggling.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using FlyingWormConsole3;
using MMMNetwork;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityToolbag;
using Object = UnityEngine.Object;

public static class EditorHost
{
    /// <summary>
    /// Private members count too, as in Unity, so private fields and private Awake, Start and
    /// Update are found.
    /// </summary>
    private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    // the scene's objects by name: panels (GameObjects), widgets ("Owner.field") and components
    public static readonly Dictionary<string, object> Objects = new Dictionary<string, object>();

    public static void Main(string[] args)
    {
        if (args.Length > 0)
        {
            Application.persistentDataPath = Directory.CreateDirectory(args[0]).FullName;
        }
        BuildScene();

        BlockingCollection<string> lines = new BlockingCollection<string>();
        // Captured before Console.SetIn below, so the reading thread keeps reading the real input
        // instead of its own queue.
        TextReader typed = Console.In;
        // A background reader lets frames keep running while nobody types, and it does not hold
        // the process open after quit.
        new Thread(() =>
        {
            string line;
            while ((line = typed.ReadLine()) != null)
            {
                lines.Add(line);
            }
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();
        // a file dialog takes the next typed line
        Console.SetIn(new TypedLines(lines));

        Console.WriteLine("commands: click OBJECT.METHOD [ARG] | set OBJECT VALUE | show | quit");
        while (!lines.IsCompleted)
        {
            try
            {
                // Waiting at most 20 ms means a frame runs even with no input, which lets the
                // Dispatcher run actions queued by other threads.
                if (lines.TryTake(out string line, 20))
                {
                    if (line.Trim() == "quit")
                    {
                        return;
                    }
                    Execute(line);
                }
                Frame();
            }
            catch (Exception e)
            {
                // Reflection wraps a handler's exception in TargetInvocationException, so the
                // inner one is printed and the loop goes on.
                Console.Error.WriteLine(e is TargetInvocationException ? e.InnerException : e);
            }
        }
    }

    // replaces the scene before, if any, and starts the new one
    public static void BuildScene()
    {
        foreach (object old in Objects.Values)
        {
            Object.Destroy(old as GameObject ?? ((Component)old).gameObject);
        }
        Objects.Clear();

        // Main comes first because each later MainscreenViewModel field is given Objects["Main"];
        // each Load also builds the handlers its fields name.
        Load(typeof(MainscreenViewModel), "Main");
        Load(typeof(MMMServer), "MMMServer");
        Load(typeof(ConsoleProRemoteServer), "ConsoleProRemoteServer");
        Load(typeof(Dispatcher), "Dispatcher");
        ((SpiralChooser)Objects["SpiralChooser"]).Spirals = new[] { "Classic", "Tunnel", "Vortex" }
            .Select(name => new SpiralChooser.SpiralPrefab { name = name, image = Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), Vector2.zero) })
            .ToArray();

        // Every Awake runs before any Start, as in Unity, and only on active GameObjects.
        Call("Awake");
        Call("Start");
    }

    private static Component Load(Type type, string name)
    {
        Component component = Add(new GameObject(name), type);
        Objects[name] = component;
        // MainscreenViewModel is checked first, so such a field shares the one Main instead of
        // building another.
        foreach (FieldInfo field in type.GetFields(AnyInstance).Where(f => f.IsDefined(typeof(SerializeField))))
        {
            string child = name + "." + field.Name;
            if (field.FieldType == typeof(MainscreenViewModel))
            {
                field.SetValue(component, Objects["Main"]);
            }
            else if (field.FieldType == typeof(GameObject))
            {
                field.SetValue(component, Objects[child] = new GameObject(child));
            }
            else if (!typeof(Component).IsAssignableFrom(field.FieldType))
            {
                continue;
            }
            else if (field.FieldType.Assembly == type.Assembly)
            {
                // A component type from the owner's assembly becomes a handler keyed by the field
                // name alone, such as TextScriptHandler, and its own fields are filled in turn;
                // other components and GameObjects are keyed "Owner.field", such as
                // Main.TitleInput.
                field.SetValue(component, Load(field.FieldType, field.Name));
            }
            else
            {
                GameObject widget = new GameObject(child);
                field.SetValue(component, Objects[child] = Add(widget, field.FieldType));
                if (field.FieldType == typeof(TMP_InputField))
                {
                    // The Image holds the colour that Show prints for an input field.
                    widget.AddComponent<Image>();
                }
            }
        }
        return component;
    }

    private static Component Add(GameObject gameObject, Type type)
    {
        return (Component)typeof(GameObject).GetMethod("AddComponent").MakeGenericMethod(type).Invoke(gameObject, null);
    }

    private static void Call(string method)
    {
        foreach (Component component in Objects.Values.OfType<MonoBehaviour>().Where(c => c.gameObject.activeInHierarchy))
        {
            // Only a parameterless method of that name is called; components without one are
            // skipped.
            component.GetType().GetMethod(method, AnyInstance, Type.EmptyTypes)?.Invoke(component, null);
        }
    }

    public static void Frame()
    {
        Call("Update");
    }

    public static void Execute(string line)
    {
        // At most three parts, so a value may hold spaces: "set Main.TitleInput Deep calm" keeps
        // "Deep calm" whole.
        string[] words = line.Trim().Split(' ', 3);
        switch (words[0])
        {
            case "click":
                // The last dot splits object from method: "Main.IterateSpiral" gives Main and
                // IterateSpiral.
                int dot = words[1].LastIndexOf('.');
                object target = Objects[words[1].Substring(0, dot)];
                MethodInfo method = target.GetType().GetMethod(words[1].Substring(dot + 1));
                ParameterInfo[] parameters = method.GetParameters();
                // Only the first parameter is filled, from the third word, and it is parsed when
                // it is an int: "click Main.IterateSpiral -1" passes -1.
                object[] arguments = parameters.Length == 0 ? null
                    : new[] { parameters[0].ParameterType == typeof(int) ? int.Parse(words[2]) : (object)words[2] };
                method.Invoke(target, arguments);
                break;
            case "set":
                // No value means empty text; a Toggle is on only for "on", and any other target
                // must be a TMP_InputField.
                string value = words.Length > 2 ? words[2] : string.Empty;
                if (Objects[words[1]] is Toggle toggle)
                {
                    toggle.isOn = value == "on";
                }
                else
                {
                    ((TMP_InputField)Objects[words[1]]).text = value;
                }
                break;
            case "show":
                Show();
                break;
            default:
                Console.WriteLine("unknown command: " + line);
                break;
        }
    }

    private static void Show()
    {
        foreach (KeyValuePair<string, object> entry in Objects)
        {
            GameObject gameObject = entry.Value as GameObject ?? ((Component)entry.Value).gameObject;
            // Entries of no listed kind give null and are left out.
            string state = entry.Value switch
            {
                TMP_InputField input => $"\"{input.text}\" colour {input.GetComponent<Image>().color}",
                TMP_Text label => $"\"{label.text}\"",
                Toggle toggle => toggle.isOn ? "on" : "off",
                Image image => image.sprite ? $"{image.sprite.texture.width}x{image.sprite.texture.height}" : "empty",
                SpiralChooser spirals => $"spiral \"{spirals.GetCurrentSpiralName()}\"",
                Button _ => "button",
                GameObject _ => "panel",
                _ => null
            };
            if (state == null)
            {
                continue;
            }
            if (entry.Value is Selectable selectable && !selectable.interactable)
            {
                state += " (not interactable)";
            }
            Console.WriteLine($"{entry.Key}: {(gameObject.activeSelf ? "" : "[hidden] ")}{state}");
        }
    }

    /// <summary>
    /// While a command opens a file dialog, the main loop waits inside it, so the next typed line
    /// goes to the dialog's ReadLine; after input ends, null comes back, which cancels the dialog.
    /// </summary>
    private class TypedLines : TextReader
    {
        private readonly BlockingCollection<string> lines;

        public TypedLines(BlockingCollection<string> lines)
        {
            this.lines = lines;
        }

        public override string ReadLine()
        {
            return lines.TryTake(out string line, Timeout.Infinite) ? line : null;
        }
    }
}
