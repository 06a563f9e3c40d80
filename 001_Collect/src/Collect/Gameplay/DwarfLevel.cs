/*
 * A level made of a grid of equally sized floor images. It passes its two wall sets to the base
 * Level and builds a Pathfinder over them. Each draw renders only the tiles that overlap the
 * camera's world bounds.
 */
using System;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using TDEngine;
using Util;

// Like TDEngine.Level, but with floor!

namespace Collect.Gameplay
{
	// NOTE: the first non-null image in 'mapImages' is used for the dimensions of each sub-tile
	class DwarfLevel : Level, ICameraDrawable
	{
		public readonly Pathfinder Paths;

		public readonly Texture2D[,] Images;
		readonly int Width, Height;
			
		/// <summary>
		/// Wall layer 0 is walls and layer 1 is bulletWalls, and the Pathfinder receives both
		/// indices.
		/// </summary>
		public DwarfLevel(string levelId, PhysicalShape[] walls, PhysicalShape[] bulletWalls, Texture2D[,] mapImages, Vector2[] pathfindingNodes)
			: base(new LevelWalls[] { new LevelWalls(walls), new LevelWalls(bulletWalls) })
		{
			Images = mapImages;
			
			// Confirm a uniform size
			for (int ii = 0; ii < Images.GetLength(0); ++ii)
			for (int jj = 0; jj < Images.GetLength(1); ++jj)
				if (Images[ii, jj] != null)
				{
					// A Width of zero means no tile has been measured yet, so the first non-null
					// image sets the size.
					if (Width == 0)
					{
						Width = Images[ii, jj].Width;
						Height = Images[ii, jj].Height;
					}
					else if (Images[ii, jj].Width != Width || Images[ii, jj].Height != Height)
						throw new ArgumentException("non-uniform tiles for D Level");
				}

			Stopwatch sw = new Stopwatch();
			sw.Start();
			// The Pathfinder receives both wall-layer indices, the given nodes and this level.
			Paths = new Pathfinder(levelId + "-v0", this, new int[] { 0, 1 }, pathfindingNodes, new Point(512, 256));
			sw.Stop();
		}

		public Point MapSize
		{
			// For example, a 3×2 grid of 256×128 tiles gives 768×256.
			get { return new Point(Images.GetLength(0) * Width, Images.GetLength(1) * Height); }
		}

		// ICameraDrawable
		public Rectangle VisibleBounds
		{
			// The level is never culled by bounds, so culling happens per tile in Draw.
			get { return Utils.MaxRectangle; }
		}
		
		public void Draw(GameTime gt, CameraRenderInfo camInfo)
		{
			Vector2 aspectRatio = camInfo.AspectRatio;

			Rectangle wb = camInfo.WorldBounds;
			// The bounds grow by one pixel on each side so that tiles that only touch the view
			// edge still count as intersecting.
			wb.Inflate(1, 1);

			for (int ii = 0; ii < Images.GetLength(0); ++ii)
			for (int jj = 0; jj < Images.GetLength(1); ++jj)
				if (Images[ii, jj] != null)
				{
					Rectangle r = new Rectangle(ii * Width, jj * Height, Width, Height);
					if (wb.Intersects(r))
					{
						// The world position is offset and then scaled. A tile at (512,0) with
						// offset (-500,0) and ratio (2,2) lands at (24,0).
						Vector2 v = (new Vector2(r.X, r.Y) + camInfo.DrawOffset) * aspectRatio;
						camInfo.SpriteBatch.Draw(Images[ii, jj], v, null, Color.White, 0, Vector2.Zero, aspectRatio, SpriteEffects.None, 0.0f);
					}
				}
		}
	}	
}
