/*
 * Per-projectile data stored in a projectile's Tag: damage, an id, the shooting gamer, and whether
 * hitting a player destroys it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Graphics;

namespace Collect.Gameplay {
    public class SSProjTag { // each projectile's specific data
        public int Id; public NetworkGamer Shooter;
        public float Damage; public bool DestroyWhenHitsPlayer = true;
        public SSProjTag(float damage) { Damage = damage; }
    }
} // EOF ndspace
