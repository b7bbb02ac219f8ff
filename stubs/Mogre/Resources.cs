// Stand-in for Mogre's resource side (the OGRE renderer's .NET wrapper cannot be had here): resource
// groups of FileSystem folders, the names that material / particle scripts declare, materials and
// textures by name. Script bodies are not interpreted beyond the names and counts listed below.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Mogre
{
    public enum TextureType { TEX_TYPE_2D = 2 }
    public enum TextureFilterOptions { TFO_NONE, TFO_BILINEAR, TFO_TRILINEAR, TFO_ANISOTROPIC }
    public enum LayerBlendOperationEx { LBX_MODULATE, LBX_BLEND_CURRENT_ALPHA }
    public enum LayerBlendSource { LBS_TEXTURE, LBS_MANUAL }
    public enum SceneBlendType { SBT_TRANSPARENT_ALPHA, SBT_REPLACE }

    public partial class ResourceGroupManager
    {
        private partial class Group
        {
            public List<string> Locations = new List<string>();
            public bool Initialised;
        }

        private static ResourceGroupManager singleton;
        private readonly Dictionary<string, Group> groups = new Dictionary<string, Group>();
        internal readonly Dictionary<string, int[]> ParticleTemplates = new Dictionary<string, int[]>();

        public static string DEFAULT_RESOURCE_GROUP_NAME { get { return "General"; } }

        public static ResourceGroupManager Singleton
        {
            get { return singleton ?? (singleton = new ResourceGroupManager()); }
        }

        internal static void Reset() { singleton = null; }

        public void AddResourceLocation(string name, string locType, string resGroup)
        {
            // locType is ignored, so every location is read as a plain folder, whereas Mogre opens
            // it through the archive type named, such as FileSystem or Zip.
            Group g;
            if (!groups.TryGetValue(resGroup, out g))
                groups[resGroup] = g = new Group();
            if (!g.Locations.Contains(name))
                g.Locations.Add(name);
        }

        public void RemoveResourceLocation(string name, string resGroup)
        {
            OgreException.Find(groups, resGroup, "resource group").Locations.Remove(name);
        }

        public bool ResourceGroupExists(string name) { return groups.ContainsKey(name); }

        /// <summary>Reads the group's material, particle and overlay scripts (in that order) once.</summary>
        public void InitialiseResourceGroup(string name)
        {
            Group g = OgreException.Find(groups, name, "resource group");
            if (g.Initialised)
                return;
            g.Initialised = true;
            foreach (string file in ScriptFiles(g, "*.material"))
                MaterialManager.Singleton.ParseScript(File.ReadAllText(file), name);
            foreach (string file in ScriptFiles(g, "*.particle"))
                ParseParticleScript(File.ReadAllText(file));
            foreach (string file in ScriptFiles(g, "*.overlay"))
                OverlayManager.Singleton.ParseScript(new DataStreamPtr(Path.GetFileName(file), file), name);
        }

        public void InitialiseAllResourceGroups()
        {
            foreach (string name in groups.Keys.ToList())
                InitialiseResourceGroup(name);
        }

        public void UnloadResourceGroup(string name)
        {
            // Only the group's existence is checked and nothing is unloaded in this stub, unlike
            // Mogre, which unloads the group's resources.
            OgreException.Find(groups, name, "resource group");
        }

        /// <summary>Drops the group with the materials and textures declared in it.</summary>
        public void DestroyResourceGroup(string name)
        {
            OgreException.Find(groups, name, "resource group");
            groups.Remove(name);
            MaterialManager.Singleton.RemoveGroup(name);
            TextureManager.Singleton.RemoveGroup(name);
        }

        /// <summary>The location (as added) of the group that holds the file, or null.</summary>
        public string FindResourceLocation(string group, string filename)
        {
            Group g;
            if (filename == null || !groups.TryGetValue(group, out g))
                return null;
            return g.Locations.FirstOrDefault(loc => File.Exists(Path.Combine(loc, filename)));
        }

        /// <summary>Full path of the file, looked for in the group first and then in every group.</summary>
        internal string FindFile(string filename, string group)
        {
            string loc = FindResourceLocation(group, filename);
            foreach (string g in groups.Keys)
            {
                if (loc == null)
                    loc = FindResourceLocation(g, filename);
            }
            if (loc == null)
                OgreException.Throw("Cannot locate resource " + filename + " in resource group " + group + " or any other group.");
            return Path.GetFullPath(Path.Combine(loc, filename));
        }

        public DataStreamPtr OpenResource(string resourceName, string groupName)
        {
            return new DataStreamPtr(resourceName, FindFile(resourceName, groupName));
        }

        public DataStreamPtr OpenResource(string resourceName)
        {
            return OpenResource(resourceName, DEFAULT_RESOURCE_GROUP_NAME);
        }

        private static IEnumerable<string> ScriptFiles(Group g, string pattern)
        {
            return g.Locations.Where(Directory.Exists).SelectMany(loc => Directory.GetFiles(loc, pattern).OrderBy(f => f));
        }

        /// <summary>Each line of the script without its comment, trimmed, with the brace depth it starts at.</summary>
        internal static IEnumerable<KeyValuePair<int, string>> ScriptLines(string text)
        {
            int depth = 0;
            foreach (string raw in text.Split('\n'))
            {
                int c = raw.IndexOf("//");
                string line = (c >= 0 ? raw.Substring(0, c) : raw).Trim();
                if (line.Length == 0)
                    continue;
                yield return new KeyValuePair<int, string>(depth, line);
                depth += line.Count(ch => ch == '{') - line.Count(ch => ch == '}');
            }
        }

        internal static string[] Words(string line)
        {
            return line.Split(new[] { ' ', '\t', '{', '}' }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>`particle_system Name` blocks, counting their `emitter` and `affector` blocks.</summary>
        private void ParseParticleScript(string text)
        {
            int[] current = null;
            foreach (KeyValuePair<int, string> l in ScriptLines(text))
            {
                string[] w = Words(l.Value);
                if (w.Length == 0)
                    continue;
                if (l.Key == 0)
                {
                    current = null;
                    if (w[0] == "particle_system" && w.Length > 1 && !ParticleTemplates.ContainsKey(w[1]))
                        ParticleTemplates[w[1]] = current = new int[2];
                }
                else if (l.Key == 1 && current != null)
                {
                    if (w[0] == "emitter") current[0]++;
                    if (w[0] == "affector") current[1]++;
                }
            }
        }
    }

    public partial class DataStreamPtr
    {
        public DataStreamPtr(string name, string fileName) { Name = name; FileName = fileName; }

        public string Name { get; private set; }
        public string FileName { get; private set; }
        public string AsString() { return File.ReadAllText(FileName); }
        /// <summary>
        /// Close and Dispose do nothing here because no stream is held open: AsString reads the
        /// whole file again on each call, while a Mogre stream is read from an open handle that
        /// Close releases.
        /// </summary>
        public void Close() { }
        public void Dispose() { }
    }

    public partial class ResourcePtr
    {
        public string Name { get; internal set; }
        public string Group { get; internal set; }
        public void Dispose() { }
    }

    public partial class TexturePtr : ResourcePtr
    {
        public string FileName { get; internal set; }
    }

    public partial class TextureUnitState
    {
        public string TextureName { get; set; }

        /// <summary>
        /// The blend arguments are ignored in this stub, unlike Mogre, which sets the unit's alpha
        /// blending from them.
        /// </summary>
        public void SetAlphaOperation(LayerBlendOperationEx op, LayerBlendSource source1, LayerBlendSource source2, float arg1) { }

        /// <summary>
        /// The colour blend arguments are ignored in this stub, unlike Mogre, which sets the unit's
        /// colour blending from them.
        /// </summary>
        public void SetColourOperationEx(LayerBlendOperationEx op, LayerBlendSource source1, LayerBlendSource source2, ColourValue arg1) { }
    }

    public partial class Pass
    {
        private readonly List<TextureUnitState> units = new List<TextureUnitState>();

        public bool LightingEnabled { get; set; }
        public bool DepthCheckEnabled { get; set; }
        public SceneBlendType SceneBlending { get; private set; }

        public void SetSceneBlending(SceneBlendType sbt) { SceneBlending = sbt; }

        public TextureUnitState CreateTextureUnitState(string textureName)
        {
            units.Add(new TextureUnitState { TextureName = textureName });
            return units[units.Count - 1];
        }

        /// <summary>Script bodies are not read, so units past the known ones are made on request.</summary>
        public TextureUnitState GetTextureUnitState(ushort index)
        {
            while (units.Count <= index)
                units.Add(new TextureUnitState());
            return units[index];
        }
    }

    public partial class Technique
    {
        private readonly Pass pass = new Pass();

        public Pass GetPass(ushort index)
        {
            if (index != 0)
                OgreException.Throw("Index out of bounds in Technique::getPass.");
            return pass;
        }
    }

    public partial class MaterialPtr : ResourcePtr
    {
        private readonly Technique technique = new Technique();

        public Technique GetTechnique(ushort index)
        {
            if (index != 0)
                OgreException.Throw("Index out of bounds in Material::getTechnique.");
            return technique;
        }
    }

    public partial class MaterialManager
    {
        private static MaterialManager singleton;
        private readonly Dictionary<string, MaterialPtr> materials = new Dictionary<string, MaterialPtr>();

        public static MaterialManager Singleton { get { return singleton ?? (singleton = new MaterialManager()); } }
        internal static void Reset() { singleton = null; }

        public TextureFilterOptions DefaultTextureFiltering { get; private set; }

        public MaterialPtr Create(string name, string group)
        {
            return OgreException.Add(materials, name, new MaterialPtr { Name = name, Group = group }, "material");
        }

        /// <summary>The material (a MaterialPtr), or null for a name that isn't declared.</summary>
        public ResourcePtr GetByName(string name)
        {
            MaterialPtr m;
            return name != null && materials.TryGetValue(name, out m) ? m : null;
        }

        public bool ResourceExists(string name) { return GetByName(name) != null; }

        /// <summary>Removes the material; an unknown name is ignored.</summary>
        public void Remove(string name)
        {
            if (name != null)
                materials.Remove(name);
        }

        public void SetDefaultTextureFiltering(TextureFilterOptions fo) { DefaultTextureFiltering = fo; }

        internal void RemoveGroup(string group)
        {
            foreach (string n in materials.Where(p => p.Value.Group == group).Select(p => p.Key).ToList())
                materials.Remove(n);
        }

        /// <summary>Declares every top-level `material Name` of a script (a name already in use is skipped).</summary>
        internal void ParseScript(string text, string group)
        {
            foreach (KeyValuePair<int, string> l in ResourceGroupManager.ScriptLines(text))
            {
                string[] w = ResourceGroupManager.Words(l.Value);
                if (l.Key == 0 && w.Length > 1 && w[0] == "material")
                {
                    string name = w[1].Trim('"');
                    if (!materials.ContainsKey(name))
                        Create(name, group);
                }
            }
        }
    }

    public partial class TextureManager
    {
        private static TextureManager singleton;
        private readonly Dictionary<string, TexturePtr> textures = new Dictionary<string, TexturePtr>();

        public static TextureManager Singleton { get { return singleton ?? (singleton = new TextureManager()); } }
        internal static void Reset() { singleton = null; }

        /// <summary>Finds the image file through the resource groups; a missing file is an error.</summary>
        public TexturePtr Load(string name, string group, TextureType texType, int numMipmaps)
        {
            // texType and numMipmaps are ignored and no image data is read, so only the name,
            // group and resolved path are kept, unlike Mogre, which loads the image. The cache is
            // keyed by name alone, so a second Load of the same name from another group returns
            // the first texture.
            TexturePtr t;
            if (!textures.TryGetValue(name, out t))
            {
                string file = ResourceGroupManager.Singleton.FindFile(name, group);
                textures[name] = t = new TexturePtr { Name = name, Group = group, FileName = file };
            }
            return t;
        }

        public TexturePtr Load(string name, string group, TextureType texType)
        {
            return Load(name, group, texType, -1);
        }

        internal void RemoveGroup(string group)
        {
            foreach (string n in textures.Where(p => p.Value.Group == group).Select(p => p.Key).ToList())
                textures.Remove(n);
        }
    }
}
