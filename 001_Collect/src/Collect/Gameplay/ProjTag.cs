using Microsoft.Xna.Framework;

namespace Collect.Gameplay
{
    /// <summary>
    /// Attached to a projectile so that hits can be credited to the firing player and gun.
    /// </summary>
    class ProjTag
    {
        public readonly UpgradableGun Gun;
        public readonly Player Player;
        /// <summary>
        /// True if this tag belongs to a rocket blast.
        /// </summary>
        public bool IsRocketBlast;
        /// <summary>
        /// Total damage inflicted before the proj died. This will include the initial hit of a rocket.
        /// </summary>
        public float DamageInflicted;

        public ProjTag(Player p, UpgradableGun gun)
        {
            this.Gun = gun;
            DamageInflicted = 0;
            Player = p;
        }
    }
}
