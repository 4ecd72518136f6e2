// Stand-in for UnityEngine.LayerMask (Unity's layer bit mask), holding the game's layer table; not Unity's code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    public struct LayerMask
    {
        private int m_Mask;

        // The game's layer names and numbers (unused numbers have no name).
        private static readonly Dictionary<int, string> s_Names = new Dictionary<int, string>
        {
            { 0, "Default" }, { 1, "TransparentFX" }, { 2, "Ignore Raycast" }, { 4, "Water" }, { 5, "UI" },
            { 8, "effect" }, { 9, "character" }, { 10, "piece" }, { 11, "terrain" }, { 12, "item" }, { 13, "ghost" },
            { 14, "character_trigger" }, { 15, "static_solid" }, { 16, "piece_nonsolid" }, { 17, "character_ghost" },
            { 18, "hitbox" }, { 19, "skybox" }, { 20, "Default_small" }, { 21, "WaterVolume" }, { 22, "weapon" },
            { 23, "blocker" }, { 24, "pathblocker" }, { 25, "viewblock" }, { 26, "character_net" },
            { 27, "character_noenv" }, { 28, "vehicle" }, { 29, "smoke" }
        };

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        /// <summary>
        /// Names come only from the fixed table above, so layers renamed or added in a project's
        /// Tags and Layers settings are unknown here and give -1, unlike Unity, which reads those
        /// settings.
        /// </summary>
        public static int NameToLayer(string layerName)
        {
            foreach (var kv in s_Names)
            {
                if (kv.Value == layerName) return kv.Key;
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
