// Stand-in for the Unity engine (UnityEngine), which is not on this machine: a plain
// scene of GameObjects and components, the log, prefs, textures and audio clips, with
// only the members that the editor's scripts and the example host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NVorbis;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public class Object
    {
        public static T FindObjectOfType<T>() where T : Object
        {
            return GameObject.Scene.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.Components).OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Only a GameObject is taken out, and at once; Unity also destroys a lone component, and
        /// does so at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            GameObject.Scene.Remove(obj as GameObject);
        }

        /// <summary>
        /// Only null is false here; in Unity a destroyed object is false too.
        /// </summary>
        public static implicit operator bool(Object obj)
        {
            return !ReferenceEquals(obj, null);
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public string name;
        public bool activeSelf { get; private set; } = true;
        /// <summary>
        /// Parents are not consulted, unlike Unity, where an object under an inactive parent is
        /// inactive in the hierarchy.
        /// </summary>
        public bool activeInHierarchy => activeSelf;

        public GameObject(string name)
        {
            this.name = name;
            Scene.Add(this);
        }

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        /// <summary>
        /// Awake is not called here, unlike Unity, which calls it as a component is added to an
        /// active object.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            return Components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class MonoBehaviour : Component
    {
        // runs the coroutine through to its end within this call
        public void StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext())
            {
            }
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.Out.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = Directory.CreateDirectory(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SessionEditor")).FullName;
    }

    public static class PlayerPrefs
    {
        /// <summary>
        /// Kept in memory only, unlike Unity, which stores PlayerPrefs across runs.
        /// </summary>
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string key, string defaultValue)
        {
            return strings.TryGetValue(key, out string value) ? value : defaultValue;
        }

        public static void SetString(string key, string value)
        {
            strings[key] = value;
        }
    }

    public enum TextureFormat
    {
        ARGB32
    }

    public class Texture2D : Object
    {
        private byte[] rgba;

        public int width { get; private set; }
        public int height { get; private set; }

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            rgba = new byte[width * height * 4];
        }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height)
        {
        }

        // decodes PNG or JPEG and takes on the image's size; false when the bytes are no such image
        public bool LoadImage(byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            width = image.Width;
            height = image.Height;
            rgba = image.Data;
            return true;
        }

        public byte[] EncodeToPNG()
        {
            MemoryStream png = new MemoryStream();
            new ImageWriter().WritePng(rgba, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, png);
            return png.ToArray();
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture };
        }
    }

    // the sprite's area and pivot: nothing reads them here
    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
        }
    }

    public struct Vector2
    {
        public static Vector2 zero => new Vector2();
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f, 1f);

        public override string ToString()
        {
            return $"RGBA({r}, {g}, {b}, {a})";
        }
    }

    public class AudioClip : Object
    {
        public float length { get; }
        public bool isReadyToPlay => true;

        internal AudioClip(TimeSpan duration)
        {
            length = (float)duration.TotalSeconds;
        }
    }

    public class WWW
    {
        private readonly string url;

        public WWW(string url)
        {
            this.url = url;
        }

        // decodes the file URL's Ogg Vorbis data; throws when it is none
        public AudioClip GetAudioClipCompressed(bool threeD = false)
        {
            using (VorbisReader reader = new VorbisReader(new Uri(url).LocalPath))
            {
                return new AudioClip(reader.TotalTime);
            }
        }
    }
}
