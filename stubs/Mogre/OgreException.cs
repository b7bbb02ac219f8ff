// Stand-in for Mogre's OgreException (the OGRE renderer's .NET wrapper cannot be had here). As in Mogre,
// an error sets OgreException.LastException and surfaces as an SEHException.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Mogre
{
    public partial class OgreException
    {
        public static bool IsThrown { get; private set; }
        public static OgreException LastException { get; private set; }
        public string FullDescription { get; private set; }

        /// <summary>Records the error as the last OGRE exception and throws an SEHException.</summary>
        public static void Throw(string description)
        {
            LastException = new OgreException { FullDescription = description };
            IsThrown = true;
            throw new SEHException(description);
        }

        public override string ToString() { return FullDescription; }

        internal static T Find<T>(Dictionary<string, T> map, string name, string what)
        {
            T item;
            if (name == null || !map.TryGetValue(name, out item))
                Throw("Cannot find " + what + " '" + name + "'.");
            return map[name];
        }

        internal static void CheckUnique<T>(Dictionary<string, T> map, string name, string what)
        {
            if (name == null || map.ContainsKey(name))
                Throw("" + what + " '" + name + "' already exists.");
        }

        internal static T Add<T>(Dictionary<string, T> map, string name, T item, string what)
        {
            CheckUnique(map, name, what);
            map[name] = item;
            return item;
        }
    }
}
