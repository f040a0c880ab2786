// Stand-in for Unity's smaller engine classes (KeyCode, Screen, Application, Debug, Random, Texture, Sprite, Canvas, RectTransformUtility, CanvasGroup): values are held, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Screen
    {
        /// <summary>
        /// Settable here, starting at 1920 by 1080; in Unity both are read-only and report the real
        /// display.
        /// </summary>
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>
        /// Gives fixed text here, unlike Unity, which reports the engine version.
        /// </summary>
        public static string unityVersion => "stand-in";

        public static string version => "stand-in";

        public static event LogCallback logMessageReceived;

        internal static void Raise(string text, LogType type) =>
            logMessageReceived?.Invoke(text, Environment.StackTrace, type);
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) => Application.Raise(message?.ToString(), LogType.Log);

        public static void LogWarning(object message) => Application.Raise(message?.ToString(), LogType.Warning);

        public static void LogError(object message) => Application.Raise(message?.ToString(), LogType.Error);
    }

    public class Texture : Object
    {
        public int width { get; set; }

        public int height { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// mipChain is ignored and only one level of pixels is kept, whereas Unity builds mip
        /// levels when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            _pixels = new Color[width * height];
        }

        public TextureFormat format { get; private set; }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) _pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y) => _pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];

        /// <summary>Gives the texture a new size; its pixels start cleared.</summary>
        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
            return true;
        }

        /// <summary>
        /// Does nothing here, since the pixels live only in the array; in Unity, Apply uploads
        /// changed pixels to the GPU.
        /// </summary>
        public void Apply() { }

        /// <summary>Copies the active render texture's pixels in the rect to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            // With no active render texture this stub copies nothing, while Unity then reads from
            // the screen.
            if (from == null) return;
            for (int y = 0; y < (int)source.height; y++)
            {
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    if (sx >= 0 && sy >= 0 && sx < from.width && sy < from.height) SetPixel(destX + x, destY + y, from.Pixels[sy * from.width + sx]);
                }
            }
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        /// <summary>
        /// The pivot is dropped here, unlike Unity, where the sprite keeps it.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    /// <summary>A root screen-space overlay canvas covers the screen, as in Unity: its rect is the screen over its scale factor.</summary>
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        private static readonly List<Canvas> Live = new List<Canvas>();
        private RenderMode _renderMode;
        private float _scaleFactor = 1f;

        public static event Action willRenderCanvases;

        public RenderMode renderMode
        {
            get => _renderMode;
            set
            {
                _renderMode = value;
                Drive();
            }
        }

        public int sortingOrder { get; set; }

        public bool overrideSorting { get; set; }

        public Camera worldCamera { get; set; }

        public float scaleFactor
        {
            get => _scaleFactor;
            set
            {
                _scaleFactor = value;
                Drive();
            }
        }

        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;

        public Canvas rootCanvas
        {
            get
            {
                Canvas[] up = GetComponentsInParent<Canvas>(true);
                return up.Length == 0 ? this : up[up.Length - 1];
            }
        }

        public static void ForceUpdateCanvases() => DriveAll();

        internal override void Attach(GameObject go)
        {
            base.Attach(go);
            Live.Add(this);
            Drive();
        }

        internal static void Render()
        {
            DriveAll();
            willRenderCanvases?.Invoke();
        }

        internal static void DriveAll()
        {
            Live.RemoveAll(canvas => canvas._destroyed || canvas.gameObject == null);
            foreach (Canvas canvas in Live.ToArray()) canvas.Drive();
        }

        private void Drive()
        {
            // A ScreenSpaceCamera canvas is laid out like an overlay here, whatever worldCamera
            // holds, while Unity places it in front of its camera.
            if (_destroyed || _renderMode == RenderMode.WorldSpace || !(transform is RectTransform rect) || !isRootCanvas) return;
            float scale = _scaleFactor > 0f ? _scaleFactor : 1f;
            rect.anchorMin = rect.anchorMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(Screen.width / scale, Screen.height / scale);
            rect.localScale = new Vector3(scale, scale, scale);
            rect.rotation = Quaternion.identity;
            rect.position = new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
        }
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) =>
            RectangleContainsScreenPoint(rect, screenPoint, null);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            if (rect == null) return false;
            return ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local) && Inside(rect.rect, local);
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Canvas.DriveAll();
            localPoint = Vector2.zero;
            if (rect == null) return false;
            if (cam == null)
            {
                localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
                return true;
            }
            // Where the camera's ray through the point meets the rect's plane.
            Ray ray = cam.ScreenPointToRay(screenPoint);
            Vector3 normal = rect.rotation * Vector3.back;
            float along = Vector3.Dot(ray.direction, normal);
            if (Mathf.Abs(along) < 1e-6f) return false;
            float t = Vector3.Dot(rect.position - ray.origin, normal) / along;
            if (t < 0f) return false;
            localPoint = rect.InverseTransformPoint(ray.GetPoint(t));
            return true;
        }

        private static bool Inside(Rect r, Vector2 p) => p.x >= r.xMin && p.x <= r.xMax && p.y >= r.yMin && p.y <= r.yMax;
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool interactable { get; set; } = true;

        public bool blocksRaycasts { get; set; } = true;
    }

    public static class Random
    {
        [Serializable]
        public struct State
        {
            internal int Seed;
            internal int Calls;
        }

        /// <summary>
        /// Built on System.Random, so a given seed yields other numbers than Unity's own generator.
        /// </summary>
        private static State _state = new State { Seed = Environment.TickCount };
        private static System.Random _random = new System.Random(_state.Seed);

        /// <summary>The seed and the draws made since: setting it replays the same sequence.</summary>
        public static State state
        {
            get => _state;
            set
            {
                _state = value;
                _random = new System.Random(value.Seed);
                for (int i = 0; i < value.Calls; i++) _random.NextDouble();
            }
        }

        public static void InitState(int seed) => state = new State { Seed = seed };

        private static double Next()
        {
            _state.Calls++;
            return _random.NextDouble();
        }

        public static float value => (float)Next();

        /// <summary>
        /// NextDouble stays below 1, so maxInclusive is never returned and value never reaches 1,
        /// unlike Unity, where both ends are included.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)Next() * (maxInclusive - minInclusive);

        public static int Range(int minInclusive, int maxExclusive) =>
            maxExclusive <= minInclusive ? minInclusive : minInclusive + Mathf.Min((int)(Next() * (maxExclusive - minInclusive)), maxExclusive - minInclusive - 1);
    }
}
