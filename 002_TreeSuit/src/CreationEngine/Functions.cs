using Mogre;

namespace CreationEngine
{
    public static class Functions
    {
        /// <summary>
        /// The folder of the group's location that holds the file, with a trailing slash. A file
        /// that no location of the group holds is an error.
        /// </summary>
        public static string GetResourceDirectory(string group, string filename)
        {
            string folder = ResourceGroupManager.Singleton.FindResourceLocation(group, filename);
            if (folder == null)
                OgreException.Throw("Cannot find " + filename + " in resource group " + group);
            folder = folder.Replace('\\', '/');
            return folder.EndsWith("/") ? folder : folder + "/";
        }

        /// <summary>
        /// The distance between two points seen from above (height ignored).
        /// </summary>
        public static float DistanceWithoutY(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return (float)System.Math.Sqrt(dx * dx + dz * dz);
        }
    }
}
