/*
 * Hands out one Newton physics material ID for each MaterialTypes value. An ID is created in the
 * given world the first time its type is asked for and reused after that. It also creates material
 * pairs from two types' IDs and keeps every pair in a list for the manager's lifetime.
 */
using System.Collections.Generic;
using MogreNewt;

namespace CreationEngine
{
    /// <summary>
    /// One physics material ID per MaterialTypes value, made on first use, and the pairs made
    /// between them.
    /// </summary>
    public class MaterialIDManager
    {
        private readonly World world;
        private readonly Dictionary<MaterialTypes, MaterialID> ids = new Dictionary<MaterialTypes, MaterialID>();
        private readonly List<MaterialPair> pairs = new List<MaterialPair>();

        public MaterialIDManager(World world)
        {
            this.world = world;
        }

        public MaterialID GetMaterialID(MaterialTypes type)
        {
            MaterialID id;
            if (!ids.TryGetValue(type, out id))
            {
                ids[type] = id = new MaterialID(world);
            }
            return id;
        }

        public MaterialPair AddNewPair(MaterialTypes a, MaterialTypes b)
        {
            // Asking for a pair of types that have no ID yet creates their IDs first; asking for
            // the same two types twice gives two separate pairs.
            MaterialPair pair = new MaterialPair(world, GetMaterialID(a), GetMaterialID(b));
            pairs.Add(pair);
            return pair;
        }
    }
}
