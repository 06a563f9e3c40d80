/*
 * An enemy that chases the first player by pushing its acceleration toward that player on each
 * update.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TDEngine;

namespace Collect.Gameplay
{
    class TestEnemy : Enemy
    {
        public TestEnemy(GameplayScreen gs, Vector2 location, string enemySprite)
            : base(-1, gs, enemySprite, location, 20f, Vector2.One * 25){}


        public override void Update(GameTime gt)
        {
            Vector2 target = GS.Players[0].Location;
            // Adds 500 units per second along the unit direction to the target, scaled by frame
            // time.
            Acceleration += Vector2.Normalize(target - Location) * 500 * (float)gt.ElapsedGameTime.TotalSeconds;

            base.Update(gt);
        }
    }
}
