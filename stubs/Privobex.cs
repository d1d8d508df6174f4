// Stand-in for the maker's Privobex core library, which can't be had: only the members that
// bmtcpagent calls, written from its callers.
using System;
using System.Linq;
using System.Reflection;

namespace Privobex
{
    public static class AH
    {
        /// <summary>
        /// Returns the first string that is neither null nor empty, else null.
        /// </summary>
        public static string CoalesceString(params string[] values)
        {
            return values.FirstOrDefault(v => !string.IsNullOrEmpty(v));
        }
    }

    public static class AhReflection
    {
        public static T GetCustomAttribute<T>(Assembly assembly) where T : Attribute
        {
            return assembly.GetCustomAttribute<T>();
        }
    }
}
