/*
 * A collectible chest: a fixed 37-by-37 rectangle centred on its spawn point, drawn through the
 * camera. It keeps a counter of how long it has been out of view, which PickupContainer adds to
 * and reads.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using TDEngine;
using Util;

namespace Collect.Gameplay
{
    class Pickup : RectangleObject, ICameraDrawable
    {
        /// <summary>
        /// Shared by every pickup and loaded on the first construction only, through the
        /// GameplayScreen's content manager.
        /// </summary>
        static Texture2D ChestTex;
        
        /// <summary>
        /// Offscreen time adds up; nothing in this class resets it.
        /// </summary>
        public TimeSpan TimeOffscreen = TimeSpan.Zero;
        
        public Pickup(GameplayScreen gps, Vector2 loc) : base(loc, 37, 37)
        {
            if (ChestTex == null) {
                ChestTex = gps.Owner.Game.Content.Load<Texture2D>("sprites/chest");
            }
        }
        
        public Rectangle VisibleBounds
        {
            get { return this.BoundingRect; }
        }
        
        public void Draw(GameTime gt, CameraRenderInfo camInfo)
        {
            // The world bounding rectangle is mapped to screen space and the chest is stretched to
            // fill it.
            var pos = camInfo.TransformWorldRect(this.BoundingRect);
            camInfo.SpriteBatch.Draw(ChestTex, pos, Color.White);
        }
    }
}
