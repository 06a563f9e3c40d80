/*
 * Holds the live pickups and culls them against the camera once per update. Pickups in view go
 * into a reusable list that Draw walks. Pickups out of view gather offscreen time and are removed
 * after five seconds in total. Draw only shows what the last Update picked, so Update must run
 * first each frame.
 */
using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using TDEngine;

using Util;

namespace Collect.Gameplay
{
    class PickupContainer : List<Pickup>, ICameraDrawable
    {
        /// <summary>
        /// Rebuilt by every Update, so it always reflects the latest camera bounds.
        /// </summary>
        readonly List<Pickup> onScreenTmp = new List<Pickup>(10);
        public PickupContainer() : base(10)
        {}
        
        public Rectangle VisibleBounds
        {
            // Reports Utils.MaxRectangle for the whole container. Culling of single pickups
            // happens in Update.
            get { return Utils.MaxRectangle; }
        }
        
        public void Update(TimeSpan elapsed, Rectangle camWorldBounds)
        {
            onScreenTmp.Clear();
            for (int i = 0; i < Count; ++i) {
                if (this[i].VisibleBounds.Intersects(camWorldBounds))
                    onScreenTmp.Add(this[i]);
                else {
                    var cur = this[i];
                    cur.TimeOffscreen += elapsed;
                    if (cur.TimeOffscreen > Utils.FiveSeconds)
                        RemoveAt(i--);
                }
            }
        }
        
        /// <summary>
        /// Draws only the pickups that were in view at the last Update.
        /// </summary>
        public void Draw(GameTime gt, CameraRenderInfo camInfo)
        {
            for (int i = 0; i < onScreenTmp.Count; ++i)
                onScreenTmp[i].Draw(gt, camInfo);
        }
    }
}
