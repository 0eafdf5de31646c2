/*
 * Maps skill ids to sprites: Set skips null sprites and overwrites an existing id, and Get returns
 * null for unknown ids.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ZallaRex.Paladin
{
    public static class PalIcons
    {
        private static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>();

        public static void Set(string skillId, Sprite s)           { if (s != null) Icons[skillId] = s; }
        public static Sprite Get(string skillId)                   { if (!Icons.TryGetValue(skillId, out Sprite s)) return null; return s; }
    }
}
