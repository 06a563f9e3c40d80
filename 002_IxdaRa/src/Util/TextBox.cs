/*
 * Draws a string inside a rectangle through SpriteBatch, with line breaks, optional centring and
 * the drawing settings carried in TextBoxOptions. DrawTextBox first hands the text to fillLine,
 * which inserts newlines by comparing measured word widths against a length derived from the
 * rectangle width. It then measures the result, shifts the start point for centring, and draws
 * once with DrawString. GetPrintedString returns its input and is what the resizing loop splits.
 */
#region Using Statements
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System.Text;
#endregion

namespace IxdaRa.Util
{
	public static class TextBox
	{
        /// <summary>
        /// Used when the rebuilt text is empty: the height becomes TextSizeToBox * box height - 1,
        /// just below the box height, so the resizing loop's condition fails.
        /// </summary>
        public static float TextSizeToBox = 0.995f;
		public static void DrawTextBox(SpriteBatch spriteBatch, SpriteFont font, string text, Rectangle textSpace, TextBoxOptions options)
		{
			// replaces function of spriteBatch.DrawString but lines text to fit bounds
            text = fillLine(font, text, textSpace.Width / ((textSpace.Width < 1 ? 1 : (float)Math.Sqrt(textSpace.Width)) / (float)Math.Sqrt(Math.Sqrt(options.Scale))), options.CutOffOverflow);
            // Without DoNotResize the height starts at the full box height, so the loop below runs
            // at least once.
            Vector2 textsize = new Vector2(0, (options.DoNotResize ? (font.MeasureString(text)*options.Scale).Y : textSpace.Height));
            while (textsize.Y >= textSpace.Height)
            {
                text = "";
                string[] oldText = GetPrintedString(font, text).Split(' ');
                for (int i = 0; i < oldText.Length - 1; i++)
                {
                    if (options.DoNotResize)
                        text += oldText[i] + ' ' + oldText[i + 1];
                    else
                        text += oldText[i];
                    text += " ";
                    if (i < oldText.Length - 2)
                        text += "\n";
                    if (options.DoNotResize)
                        i++;
                }
                textsize = text.Length > 0 ? font.MeasureString(text) * options.Scale : new Vector2(0, TextSizeToBox * textSpace.Height - 1);
                if(options.DoNotResize && textsize.Y >= textSpace.Height)
                {
                    text = "";
                    oldText = GetPrintedString(font, text).Split(' ');
                    for (int i = 0; i < oldText.Length; i++)
                    {
                        text += oldText[i];
                        if(i < oldText.Length - 1)
                            text += (i % 2 == 0) ? ' ' : '\n';
                    }
                }
            }
            // Draw the string
            Vector2 textStart = new Vector2(textSpace.X, textSpace.Y);
            // On each axis, any value other than Left centres the measured text size within the
            // box.
            if (options.Alignment != TextAlignments.Left || options.VerticalAlignment != TextAlignments.Left)
            {
                Vector2 bounds = new Vector2(textSpace.X + textSpace.Width, textSpace.Y + textSpace.Height);
                if (options.Alignment != TextAlignments.Left)
                    textStart.X += (bounds.X - textStart.X) / 2f - textsize.X / 2;
                if (options.VerticalAlignment != TextAlignments.Left)
                    textStart.Y += (bounds.Y - textStart.Y) / 2f - textsize.Y / 2;
            }

            // The rest of the options (colour, rotation, origin, scale, effects, depth) go
            // straight to DrawString.
            spriteBatch.DrawString(font, text, textStart, options.Color, options.Rotation, options.Origin, options.Scale, options.Effects, options.LayerDepth);

		}
		/// <summary>
		/// Words are split on single spaces and each gets a trailing space. A newline is inserted
		/// when floor((running width + word width) / desiredLength) differs from the stored line
		/// count, and the running width keeps growing across lines, plus 1 per word. For example,
		/// with desiredLength 100 and widths 40, 50, 30: 40/100 and 91/100 stay at 0, while 122/100
		/// is 1, so a newline comes before the third word.
		/// </summary>
		public static string fillLine(SpriteFont font, string text, float desiredLength, bool cutOffOverflow)
		{
			string[] split = text.Split(' ');
			int curLineLength = 0, lineCount = 0;
			StringBuilder resultBuilder = new StringBuilder("");
			for (int i = 0; i < split.Length; i++)
			{
				float size = font.MeasureString(split[i]).X;
                // With cutOffOverflow, a word wider than desiredLength is emptied and skipped. The
                // running width isn't advanced for it.
                if (cutOffOverflow && size > desiredLength)
                {
                    split[i] = "";
                    continue;
                }
				// This look-ahead measures every word up to the next one; if they are wider than
				// desiredLength, the next word is emptied. It applies only while at least two
				// words remain.
				if (i < split.Length - 2 && cutOffOverflow)
				{
					string testbuilder = "";
					for (int j = 0; j <= i + 1; j++)
					{
						testbuilder += split[j] + ' ';
					}
					if (font.MeasureString(testbuilder).X > desiredLength)
						split[i + 1] = "";
				}
				// Breaks the line when the pixel width divided by desiredLength changes from the
				// stored line count.
				int expectedLineCount = (int)((curLineLength + size) / desiredLength);
				if (expectedLineCount != lineCount)
				{
					resultBuilder.Append('\n');
					lineCount = expectedLineCount;
				}
				resultBuilder.Append(split[i] + ' ');
				curLineLength += (int)size + 1;
			}
			return resultBuilder.ToString();
		}
		/// <summary>
		/// A struct, so DrawTextBox receives its own copy and the caller's options are never
		/// changed by drawing.
		/// </summary>
		public struct TextBoxOptions
		{
			public bool CutOffOverflow;
            public bool DoNotResize;
			public float Scale, Rotation, LayerDepth;
			public Vector2 Origin;
			public Color Color;
			public SpriteEffects Effects;
			public TextAlignments Alignment, VerticalAlignment;
			public TextBoxOptions(bool cutOff, bool doNotResize, float scale, float rotation, float layerDepth, Vector2 origin, SpriteEffects effects, Color color, TextAlignments alignment, TextAlignments verticalAlignment)
			{
				CutOffOverflow = cutOff;
                DoNotResize = doNotResize;
				Scale = scale;
				Rotation = rotation;
				LayerDepth = layerDepth;
				Origin = origin;
				Effects = effects;
				Color = color;
				Alignment = alignment;
				VerticalAlignment = verticalAlignment;
			}
		}
        #region Measure
        // Returns the string that will actually be printed when given string.
        public static string GetPrintedString(SpriteFont font, string text)
        {
            return text;
        }
        #endregion
    }
}
