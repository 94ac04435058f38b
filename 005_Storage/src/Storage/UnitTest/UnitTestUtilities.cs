using System;
using System.Reflection;

namespace TELTANEX.VALRIBEX.Utils
{
    /// <summary>
    /// What the unit tests need to reach past a class's surface: a static method, public or private, run by name.
    /// </summary>
    public static class UnitTestUtilities
    {
        public static object RunStaticMethod(Type type, string name, object[] args)
        {
            // The overload is chosen from the runtime types of args, so none may be null.
            MethodInfo method = type.GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
                Array.ConvertAll(args, a => a.GetType()), null);
            return method.Invoke(null, args);
        }
    }
}
