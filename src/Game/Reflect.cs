using System;
using System.Collections.Generic;
using System.Reflection;

namespace Vendetta.Game
{
    /// <summary>
    /// Tiny reflection helpers.
    ///
    /// Every game name is a string (see GameNames.cs), because we don't compile against the
    /// game's assembly. A null name just means "this build doesn't have that", and never throws.
    ///
    /// Paths are dot-separated ("A.B.c"), followed member by member. Every member is read or
    /// written through MemberInfo, so it works for a field, a property, private or not.
    /// </summary>
    public static class Reflect
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic
                               | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Keyed by type and member name. A miss is cached as null, so a missing member isn't
        /// searched for again. Types keeps only hits, so a missing type walks the assemblies on
        /// every call.
        /// </summary>
        static readonly Dictionary<string, MemberInfo> Cache = new Dictionary<string, MemberInfo>();
        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();

        public static Type FindType(string fullName)
        {
            if (string.IsNullOrEmpty(fullName)) return null;
            Type cached;
            if (Types.TryGetValue(fullName, out cached)) return cached;
            // Walk the loaded assemblies and take the first exact match.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t;
                // With false, GetType returns null for a missing type rather than throwing; an
                // assembly that throws anyway is skipped.
                try { t = asm.GetType(fullName, false); }
                catch (Exception) { continue; }
                if (t != null) { Types[fullName] = t; return t; }
            }
            return null;
        }

        /// <summary>Find a method from GameNames' "Class:Method" text, on that class or one of its base classes.</summary>
        public static MethodInfo FindMethod(string classColonMethod)
        {
            if (string.IsNullOrEmpty(classColonMethod)) return null;
            int colon = classColonMethod.LastIndexOf(':');
            if (colon <= 0) return null;
            Type t = FindType(classColonMethod.Substring(0, colon));
            if (t == null) return null;
            string name = classColonMethod.Substring(colon + 1);
            for (Type c = t; c != null; c = c.BaseType)
            {
                foreach (MethodInfo m in c.GetMethods(BindingFlags.NonPublic | BindingFlags.Public
                                                      | BindingFlags.Static | BindingFlags.Instance
                                                      | BindingFlags.DeclaredOnly))
                {
                    // The first method with that name wins, most derived class first; overloads
                    // aren't told apart.
                    if (m.Name == name) return m;
                }
            }
            return null;
        }

        /// <summary>Run a method by name, or do nothing if the build doesn't have one taking that many arguments.</summary>
        public static object Call(object obj, string method, params object[] args)
        {
            if (obj == null) return null;
            Type t = obj.GetType();
            for (Type c = t; c != null; c = c.BaseType)
            {
                foreach (MethodInfo m in c.GetMethods(BindingFlags.NonPublic | BindingFlags.Public
                                                      | BindingFlags.Static | BindingFlags.Instance
                                                      | BindingFlags.DeclaredOnly))
                {
                    ParameterInfo[] ps = m.GetParameters();
                    // Matched by name and argument count only. Argument types aren't checked, and
                    // Invoke throws on a mismatch. A void method and no match both return null.
                    if (m.Name == method && ps.Length == args.Length) return m.Invoke(obj, args);
                }
            }
            return null;
        }

        static MemberInfo Member(Type type, string name)
        {
            string key = type.FullName + "." + name;
            MemberInfo m;
            if (Cache.TryGetValue(key, out m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
            {
                // At each level a field wins over a property of the same name.
                m = (MemberInfo)t.GetField(name, All | BindingFlags.DeclaredOnly)
                    ?? t.GetProperty(name, All | BindingFlags.DeclaredOnly);
            }
            Cache[key] = m;
            return m;
        }

        /// <summary>Split the path's last link from the object you stand at, or step through to it.</summary>
        static void FollowPath(ref object obj, ref string name)
        {
            if (obj == null || string.IsNullOrEmpty(name)) return;
            int dot = name.LastIndexOf('.');
            // A name with no dot, or only a leading dot, is read as it stands.
            if (dot <= 0) return;
            // Get follows the front of the path the same way, so "A.B.c" is read link by link; a
            // null link makes the whole read null.
            obj = Get(obj, name.Substring(0, dot));
            name = name.Substring(dot + 1);
        }

        public static bool Has(object obj, string name)
        {
            FollowPath(ref obj, ref name);
            return obj != null && !string.IsNullOrEmpty(name) && Member(obj.GetType(), name) != null;
        }

        public static object Get(object obj, string name)
        {
            FollowPath(ref obj, ref name);
            if (obj == null || string.IsNullOrEmpty(name)) return null;
            MemberInfo m = Member(obj.GetType(), name);
            FieldInfo f = m as FieldInfo;
            if (f != null) return f.GetValue(obj);
            PropertyInfo p = m as PropertyInfo;
            return p != null && p.CanRead ? p.GetValue(obj, null) : null;
        }

        public static bool Set(object obj, string name, object value)
        {
            FollowPath(ref obj, ref name);
            if (obj == null || string.IsNullOrEmpty(name)) return false;
            MemberInfo m = Member(obj.GetType(), name);
            try
            {
                FieldInfo f = m as FieldInfo;
                if (f != null) { f.SetValue(obj, Convert(value, f.FieldType)); return true; }
                PropertyInfo p = m as PropertyInfo;
                if (p != null && p.CanWrite) { p.SetValue(obj, Convert(value, p.PropertyType), null); return true; }
            }
            catch (Exception) { }
            // A missing member, a read-only property or a failed conversion gives false, never an
            // exception.
            return false;
        }

        public static float GetFloat(object obj, string name, float fallback)
        {
            object v = Get(obj, name);
            if (v == null) return fallback;
            try { return System.Convert.ToSingle(v); } catch (Exception) { return fallback; }
        }

        public static bool GetBool(object obj, string name, bool fallback)
        {
            object v = Get(obj, name);
            // Only a real bool counts; an int 1 gives the fallback.
            return v is bool ? (bool)v : fallback;
        }

        static object Convert(object value, Type to)
        {
            if (value == null || to.IsInstanceOfType(value)) return value;
            // Only primitives and decimal are converted: a double 3.7 set into an int field goes
            // in as 4. Other values pass through as they are.
            if (to.IsPrimitive || to == typeof(decimal)) return System.Convert.ChangeType(value, to);
            return value;
        }
    }
}
