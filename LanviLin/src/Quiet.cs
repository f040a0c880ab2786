using System;
using System.Reflection;

namespace LanviLin;

// Names from a mod we only sometimes run: nothing here is a hard reference, so a removed
// mod or a renamed member leaves that feature off instead of breaking ours.
internal static class Quiet
{
    private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

    public static Type Type(string name)
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type type = assembly.GetType(name, false);
            if (type != null)
            {
                return type;
            }
        }
        return null;
    }

    public static FieldInfo Field(Type type, string name) => type?.GetField(name, Any);

    public static PropertyInfo Property(Type type, string name) => type?.GetProperty(name, Any);
}
