using System;
using System.IO;
using System.Reflection;

namespace LanviLin;

/// <summary>
/// The client-only windows this mod adds on top of SeneaL UI's own: the
/// interface editor, its element and target selectors, the per-window
/// option panels and the GUI Profiles menu. They ship as a sibling assembly
/// that is loaded only when every SeneaL UI type they use really is there.
/// </summary>
internal static class WindowAdditions
{
    public const string FileName = "LanviLin.WindowAdditions.dll";

    // The SeneaLUI classes the additions name, checked before the sibling
    // is touched, so an install it does not fit says so instead of failing
    // on load.
    private static readonly string[] Needs =
    {
        "SeneaLUI.Hud.EditTarget",
        "SeneaLUI.Hud.EditOption",
        "SeneaLUI.Hud.ElementSelect",
        "SeneaLUI.Hud.BackdropSync",
        "SeneaLUI.Hud.HudEditor",
        "SeneaLUI.Hud.ProfileMenu",
    };

    private static bool _tried;
    private static Assembly? _assembly;

    /// <summary>
    /// Why the sibling could not be loaded, null when it loaded. The menus
    /// stay closed and say so when it is not.
    /// </summary>
    public static string? Missing { get; private set; }

    /// <summary>
    /// The compiled assembly, loaded on first use and null when the sibling
    /// is missing or does not fit this SeneaLUI.
    /// </summary>
    public static Assembly? Assembly
    {
        get
        {
            if (!_tried)
            {
                _tried = true;
                _assembly = Load();
            }

            return _assembly;
        }
    }

    public static bool Available => Assembly != null;

    private static Assembly? Load()
    {
        foreach (var name in Needs)
        {
            if (TypeLookup.Find(name) != null) continue;
            Missing = "this SeneaL UI build lacks " + name;
            return null;
        }

        var path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? "", FileName);
        if (!File.Exists(path))
        {
            Missing = FileName + " is not beside " + Path.GetFileName(typeof(Plugin).Assembly.Location);
            return null;
        }

        AppDomain.CurrentDomain.AssemblyResolve += (_, e) =>
            new AssemblyName(e.Name).Name == typeof(Plugin).Assembly.GetName().Name ? typeof(Plugin).Assembly : null;

        try
        {
            return Assembly.LoadFrom(path);
        }
        catch (Exception err)
        {
            Missing = err.GetBaseException().Message;
            return null;
        }
    }

    /// <summary>
    /// One of the sibling's classes, the constructor or a static Create
    /// taking the arguments given, so every panel keeps its signature.
    /// </summary>
    public static object? Create(string className, params object?[]? args)
    {
        var type = (Assembly ?? throw new InvalidOperationException(Missing)).GetType(typeof(Plugin).Namespace + "." + className, true)!;
        var create = type.GetMethod("Create", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        return create != null
            ? create.Invoke(null, args)
            : Activator.CreateInstance(type, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args, null);
    }
}

/// <summary>The sibling's HUD editor additions, as Plugin drives them.</summary>
internal interface IEditorBridge
{
    void Tick();
    void LateTick();
}

/// <summary>The sibling's built-in interface preset.</summary>
internal interface IBuiltInPreset
{
    void Tick();
}

/// <summary>The sibling's looks of the mod's HUD elements.</summary>
internal interface IElementLooks
{
    float TextScale(string id);
    void Tick(System.Collections.Generic.ICollection<string> selfScaled);
    void Tip(UnityEngine.RectTransform rect, string title, string body);
    void SetGrow(string id, int grow);
    void SetLooks(System.Collections.Generic.IReadOnlyDictionary<string, string> looks);
}
