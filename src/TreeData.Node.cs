/*
 * Holds one tree node's data as public fields with no logic: text and identifiers, tree, row and
 * column position, ranks, parents, icons, floats and stat names.
 */
using UnityEngine;

namespace ZallaRex
{
    internal static partial class TreeData
    {
        internal sealed class Node
        {
            public string Id, Name, Text, Class, Choice, IconSkill;
            public int Tree, Row, Col, Ranks;
            public bool Passive;
            public string[] Parents, Icons;
            public float[] Per;
            public string[] Stats;
        }
    }
}
