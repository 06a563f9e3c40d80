using System;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Util
{
	/// <summary>
	/// Shared helpers: drawing with a one-pixel texture, text measuring and wrapping, parsing of
	/// the comma lists in the sprite XML, keyboard sticks, storage, and common constants.
	/// </summary>
	public static class Utils
	{
		public static readonly Random Random = new Random();

		public static readonly TimeSpan TenthSecond = TimeSpan.FromMilliseconds(100);
		public static readonly TimeSpan QuarterSecond = TimeSpan.FromMilliseconds(250);
		public static readonly TimeSpan HalfSecond = TimeSpan.FromMilliseconds(500);
		public static readonly TimeSpan OneSecond = TimeSpan.FromSeconds(1);
		public static readonly TimeSpan TwoSeconds = TimeSpan.FromSeconds(2);
		public static readonly TimeSpan ThreeSeconds = TimeSpan.FromSeconds(3);
		public static readonly TimeSpan FourSeconds = TimeSpan.FromSeconds(4);
		public static readonly TimeSpan FiveSeconds = TimeSpan.FromSeconds(5);
		public static readonly TimeSpan SecondOver60 = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60);

		/// <summary>
		/// Multiplies a stick vector (+Y up) into screen space (+Y down), and back.
		/// </summary>
		public static readonly Vector2 InvertY2 = new Vector2(1, -1);

		/// <summary>
		/// Bounds that intersect every rectangle in reach, for drawables the camera must never cull.
		/// </summary>
		public static readonly Rectangle MaxRectangle = new Rectangle(int.MinValue / 2, int.MinValue / 2, int.MaxValue, int.MaxValue);

		public static readonly Color SoloBlueFade = new Color(30, 80, 170);

		/// <summary>
		/// Up, down, left and right, separated by spaces.
		/// </summary>
		public static readonly string UTFArrowsUDLR = "\u25B2 \u25BC \u25C4 \u25BA";

		public static readonly Rectangle[] RectangleBorderTmp = new Rectangle[4];

		private static Texture2D pixel;

		/// <summary>
		/// In [0, 1).
		/// </summary>
		public static float RandomFloat()
		{
			return Random.NextSingle();
		}

		#region Drawing

		/// <summary>
		/// A 1x1 white texture, made once per device.
		/// </summary>
		public static Texture2D Pixel(GraphicsDevice device)
		{
			if (pixel == null || pixel.IsDisposed || pixel.GraphicsDevice != device)
			{
				pixel = new Texture2D(device, 1, 1);
				pixel.SetData(new Color[] { Color.White });
			}
			return pixel;
		}

		public static Vector2 GetCenter(this Texture2D texture)
		{
			return new Vector2(texture.Width, texture.Height) * 0.5f;
		}

		public static Vector2 GetCenter(this SpriteFont font, string text)
		{
			return font.MeasureString(text) * 0.5f;
		}

		public static Vector2 GetCenter(this Viewport viewport)
		{
			return new Vector2(viewport.X + viewport.Width * 0.5f, viewport.Y + viewport.Height * 0.5f);
		}

		/// <summary>
		/// A line of the given width from start to end, centred on the segment.
		/// </summary>
		public static void DrawLine(SpriteBatch spriteBatch, Vector2 start, Vector2 end, float width, Color color)
		{
			Vector2 d = end - start;
			spriteBatch.Draw(Pixel(spriteBatch.GraphicsDevice), start, null, color, (float)Math.Atan2(d.Y, d.X),
				new Vector2(0, 0.5f), new Vector2(d.Length(), width), SpriteEffects.None, 0);
		}

		/// <summary>
		/// Draws the outline of rect with lines of the given width inside it.
		/// </summary>
		public static void DrawRectangle(this SpriteBatch spriteBatch, Rectangle rect, int border, Color color)
		{
			Texture2D p = Pixel(spriteBatch.GraphicsDevice);
			spriteBatch.Draw(p, new Rectangle(rect.X, rect.Y, rect.Width, border), color);
			spriteBatch.Draw(p, new Rectangle(rect.X, rect.Bottom - border, rect.Width, border), color);
			spriteBatch.Draw(p, new Rectangle(rect.X, rect.Y + border, border, rect.Height - 2 * border), color);
			spriteBatch.Draw(p, new Rectangle(rect.Right - border, rect.Y + border, border, rect.Height - 2 * border), color);
		}

		public static void FillViewport(SpriteBatch spriteBatch, Color color)
		{
			Viewport vp = spriteBatch.GraphicsDevice.Viewport;
			spriteBatch.Draw(Pixel(spriteBatch.GraphicsDevice), new Rectangle(0, 0, vp.Width, vp.Height), color);
		}

		/// <summary>
		/// Fills buffer with the four strips of the given width that frame rect from outside (top,
		/// bottom, left, right) and returns it.
		/// </summary>
		public static Rectangle[] GetRectangleBorders(Rectangle rect, int width, Rectangle[] buffer)
		{
			buffer[0] = new Rectangle(rect.X - width, rect.Y - width, rect.Width + 2 * width, width);
			buffer[1] = new Rectangle(rect.X - width, rect.Bottom, rect.Width + 2 * width, width);
			buffer[2] = new Rectangle(rect.X - width, rect.Y, width, rect.Height);
			buffer[3] = new Rectangle(rect.Right, rect.Y, width, rect.Height);
			return buffer;
		}

		#endregion

		#region Text

		/// <summary>
		/// Word-wraps text in place with '\n' so that no line is wider than maxWidth (a single word
		/// wider than that keeps a line of its own), and returns the size of the wrapped block, with
		/// addedLineSpacing between lines.
		/// </summary>
		public static Vector2 MeasureTextBox(SpriteFont font, ref string text, float maxWidth, int addedLineSpacing)
		{
			StringBuilder wrapped = new StringBuilder(text.Length + 8);
			string[] paragraphs = text.Split('\n');
			float width = 0;
			for (int i = 0; i < paragraphs.Length; i++)
			{
				string line = null;
				foreach (string word in paragraphs[i].Split(' '))
				{
					string test = line == null ? word : line + " " + word;
					if (line != null && line.Length > 0 && font.MeasureString(test).X > maxWidth)
					{
						width = Math.Max(width, font.MeasureString(line).X);
						wrapped.Append(line).Append('\n');
						line = word;
					}
					else
						line = test;
				}
				width = Math.Max(width, font.MeasureString(line).X);
				wrapped.Append(line);
				if (i < paragraphs.Length - 1)
					wrapped.Append('\n');
			}
			text = wrapped.ToString();
			int lines = text.Split('\n').Length;
			return new Vector2(width, lines * font.LineSpacing + (lines - 1) * addedLineSpacing);
		}

		#endregion

		#region Input

		/// <summary>
		/// W, S, A and D as a stick: +Y up.
		/// </summary>
		public static Vector2 GetWSAD(KeyboardState keys)
		{
			return GetStick(keys, Keys.W, Keys.S, Keys.A, Keys.D);
		}

		/// <summary>
		/// The arrow keys as a stick: +Y up.
		/// </summary>
		public static Vector2 GetUDLR(KeyboardState keys)
		{
			return GetStick(keys, Keys.Up, Keys.Down, Keys.Left, Keys.Right);
		}

		private static Vector2 GetStick(KeyboardState keys, Keys up, Keys down, Keys left, Keys right)
		{
			Vector2 v = Vector2.Zero;
			if (keys.IsKeyDown(up)) v.Y += 1;
			if (keys.IsKeyDown(down)) v.Y -= 1;
			if (keys.IsKeyDown(left)) v.X -= 1;
			if (keys.IsKeyDown(right)) v.X += 1;
			if (v.X != 0 && v.Y != 0) v.Normalize();
			return v;
		}

		#endregion

		#region Storage

		/// <summary>
		/// The user's isolated store; callers dispose it.
		/// </summary>
		public static IsolatedStorageFile GetIso()
		{
			return IsolatedStorageFile.GetUserStoreForApplication();
		}

		public static void CopyStream(Stream input, Stream output)
		{
			input.CopyTo(output);
		}

		#endregion

		#region Parsing

		public static float ParseFloat(string s)
		{
			return float.Parse(s.Trim(), CultureInfo.InvariantCulture);
		}

		public static Vector2 ParseVector2(string s)
		{
			float[] f = parseFloats(s, 2);
			return new Vector2(f[0], f[1]);
		}

		public static Vector3 ParseVector3(string s)
		{
			float[] f = parseFloats(s, 3);
			return new Vector3(f[0], f[1], f[2]);
		}

		/// <summary>
		/// Throws FormatException unless s has exactly four parts; Sprite reads colours by trying
		/// this first and falling back to ParseVector3.
		/// </summary>
		public static Vector4 ParseVector4(string s)
		{
			float[] f = parseFloats(s, 4);
			return new Vector4(f[0], f[1], f[2], f[3]);
		}

		private static float[] parseFloats(string s, int count)
		{
			string[] parts = s.Split(',');
			if (parts.Length != count)
				throw new FormatException("Expected " + count + " comma-separated numbers: " + s);
			float[] f = new float[count];
			for (int i = 0; i < count; i++)
				f[i] = ParseFloat(parts[i]);
			return f;
		}

		#endregion
	}
}
