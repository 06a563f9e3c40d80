/*
 * Immutable data for sprite animation. A SpriteFrame holds one source rectangle with its duration,
 * transform, flip and tint. A SpriteAnimation holds an ordered array of frames under an id, plus
 * whether playback loops.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Sprites
{
	internal class SpriteFrame
	{
		public SpriteFrame( Rectangle frame, TimeSpan duration, Vector2 scale, Vector2 offset, float rotation, SpriteEffects flips, Color color )
		{
			this.SourceFrame = frame;
			this.Duration = duration;
			this.Scale = scale;
			this.Offset = offset;
			this.Rotation = rotation;
			this.FlipEffects = flips;
			this.Color = color;
		}

		public readonly Rectangle SourceFrame;
		public readonly TimeSpan Duration;
		public readonly Vector2 Scale;
		public readonly Vector2 Offset;
		public readonly float Rotation;
		public readonly SpriteEffects FlipEffects;
		public readonly Color Color;
	}
	
	internal class SpriteAnimation
	{
		public SpriteAnimation( string id, bool loop, SpriteFrame[] frames )
		{
			this.Id = id;
			this.IsLooped = loop;
			this.Frames = frames;
		}

		public readonly string Id;
		public readonly bool IsLooped;
		/// <summary>
		/// readonly fixes only the array reference; the frames are kept in the array passed to the
		/// constructor.
		/// </summary>
		public readonly SpriteFrame[] Frames;
	}
}
