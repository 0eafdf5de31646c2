/*
 * Plain mutable record of one party member: identity, leader flag, class, level, health, shield,
 * stamina, eitr, carried status effects, optional position and when last heard.
 */
using UnityEngine;

namespace ZallaRex
{
    internal sealed class PartyMember
    {
        public long Id;
        public bool Leader;
        public string Name = "";
        public string Class = "";
        public int Level;
        public float Hp, MaxHp = 1f, Shield;
        public float Stamina, MaxStamina = 1f;
        public float Eitr, MaxEitr;
        public string Effects = "";       // raw status effect names the member carries
        public Vector3 Pos;
        public bool HasPos;
        public float LastHeard = -100f;
    }
}
