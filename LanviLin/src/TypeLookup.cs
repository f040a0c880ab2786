using System;
using System.Linq;
using System.Reflection;

namespace LanviLin;

/// <summary>
/// SeneaL UI's classes by full name. Type.GetType with this assembly's own
/// name works once SeneaL UI has loaded, which by plugin order it has; the
/// assembly walk is the safety net for when it has not.
/// </summary>
internal static class TypeLookup
{
    public static Type? Find(string fullName)
    {
        if (string.IsNullOrEmpty(fullName)) return null;

        var type = Type.GetType(fullName, false);
        if (type != null) return type;

        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                var found = assembly.GetType(fullName, false);
                if (found != null) return found;
            }
            catch (Exception)
            {
                // a module that cannot be enumerated has nothing wanted in it
            }
        }

        return null;
    }

    /// <summary>
    /// The assembly's own types, survives a module that fails to load.
    /// </summary>
    public static Type[] Loadable(Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException err)
        {
            return err.Types.Where(type => type != null).ToArray()!;
        }
    }
}
