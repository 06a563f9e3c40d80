using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace IxdaRa.Util
{
	public static class Utils
	{
		private static readonly Dictionary<Texture2D, Vector2> CachedCenters =
			new Dictionary<Texture2D, Vector2>();
		private static readonly Dictionary<SpriteFont,Dictionary<
				Vector2,Dictionary<string,Vector2>>>
			CachedMeasurements =
				new Dictionary<SpriteFont,Dictionary<Vector2,Dictionary<string,Vector2>>>();

		public static Vector2 GetCenter(this Texture2D t2d)
		{
			if (t2d == null)
				throw new ArgumentNullException("t2d is null");
			
			Vector2 v;
			if (CachedCenters.TryGetValue(t2d, out v))
				return v;

			v = new Vector2(t2d.Width, t2d.Height) * 0.5f;
			CachedCenters.Add(t2d, v);
			return v;
		}

		public static Vector2 GetCenter(this SpriteFont f, string text)
		{
			Vector2 space = new Vector2(f.Spacing, f.LineSpacing);
			if (!CachedMeasurements.ContainsKey(f))
				CachedMeasurements.Add(f, new Dictionary<Vector2,Dictionary<string,Vector2>>());
			if (!CachedMeasurements[f].ContainsKey(space))
				CachedMeasurements[f].Add(space, new Dictionary<string,Vector2>());
			if (!CachedMeasurements[f][space].ContainsKey(text))
				CachedMeasurements[f][space].Add(text, f.MeasureString(text));
			return 0.5f * CachedMeasurements[f][space][text];
		}

		public static Vector2 GetCenter(this Viewport v)
		{
			return new Vector2(v.X + v.Width/2, v.Y + v.Height/2);
		}

		public const bool IsRunningOnXbox = true;
		public const bool IsDebug =
#if DEBUG
			true;
#else
			false;
#endif
	}
}
