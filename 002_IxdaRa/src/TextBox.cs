/*
 * Draws word-wrapped text inside a rectangle through SpriteBatch extension methods. A mutable
 * options object sets the alignment, colour, scale, extra line gap and whether lines below the
 * bottom are dropped. The line grows one character at a time and is measured at scale; when it
 * overflows or meets a newline it is cut back to the last space or newline, drawn, and the loop
 * index rewinds to resume after that break, with the leftover drawn after the loop.
 */
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace IxdaRa
{
	public static class TextBox
	{
		public class TextBoxOptions
		{
			/// <summary>
			/// Shared by every call to the short overload; its properties have setters, so changing
			/// them changes the default for all such calls.
			/// </summary>
			public static readonly TextBoxOptions DefaultOptions = new TextBoxOptions();
			public TextBoxOptions (bool cutOffOverflow, TextAlignments alignment, Color color,
					int addedLineSpacing)
			{
				this.CutOffOverflow = cutOffOverflow;
				this.Alignment = alignment;
				this.Color = color;
				this.AddedLineSpacing = addedLineSpacing;
				this.Scale = 1.0f;
			}

			public TextBoxOptions()
			{
				this.CutOffOverflow = false;
				this.Alignment = TextAlignments.Left;
				this.Color = Color.Black;
				this.AddedLineSpacing = 0;
				this.Scale = 1.0f;
			}

			public bool CutOffOverflow { get; set; }
			public TextAlignments Alignment { get; set; }
			public Color Color { get; set; }
			public int AddedLineSpacing { get; set; }
			public float Scale { get; set; }
		}

		public static void DrawTextBox (this SpriteBatch spb, SpriteFont font, string text,
				Rectangle bounds)
		{
			DrawTextBox(spb, font, text, bounds, TextBoxOptions.DefaultOptions);
		}

		public static void DrawTextBox (this SpriteBatch spb, SpriteFont font, string text,
				Rectangle bounds, TextBoxOptions options)
		{
			Vector2 pos = new Vector2(bounds.X, bounds.Y);
			Vector2 extents = new Vector2(bounds.Width, bounds.Height);
			Vector2 size = Vector2.Zero;
			StringBuilder currentLine = new StringBuilder();
			int lastSpace = -1;

			for (int i = 0; i < text.Length; ++i)
			{
				char c = text[i];
				
				if (c == ' ' || c == '\n')
					lastSpace = i;

				currentLine.Append(c);
				size = font.MeasureString(currentLine) * options.Scale;

				if (size.X > extents.X || c == '\n')
				{
					// With no space in the line, the break falls just before the overflowing
					// character, which is carried to the next line. A character alone on its line
					// stays there, as it would overflow any line.
					if (lastSpace == -1)
						lastSpace = currentLine.Length > 1 ? i-1 : i;

					// Drops everything after the break point: for a line starting at index 0 that
					// reads "hello wor" when 'r' overflows, with the space at index 5, three
					// characters go, leaving "hello " whose space is trimmed below, and i is set
					// back to 5 so the loop resumes at 'w'.
					currentLine.Remove(currentLine.Length - (i-lastSpace), i-lastSpace);

					if (currentLine[currentLine.Length-1] == ' '
							|| currentLine[currentLine.Length-1] == '\n')
						currentLine.Remove(currentLine.Length - 1, 1);

					size = font.MeasureString(currentLine) * options.Scale;
					i = lastSpace;
					lastSpace = -1;
					
					Vector2 drawPos = pos;
					// Centering adds half the free width: a 200-wide box at X=100 and an 80-wide
					// line give X = 100 + (100 - 40) = 160.
					if (options.Alignment == TextAlignments.Right)
						drawPos.X = bounds.Right - size.X;
					else if (options.Alignment == TextAlignments.Center)
						drawPos.X = drawPos.X + ((bounds.Right - bounds.X)/2 - size.X/2);

					spb.DrawString(font, currentLine, drawPos, options.Color, 0, Vector2.Zero,
							options.Scale, SpriteEffects.None, 0);

					currentLine.Remove(0, currentLine.Length);
					
					pos.Y = pos.Y + size.Y + options.AddedLineSpacing;
					
					// Uses the height of the line just drawn to judge whether the next one fits;
					// after this break the check below the loop sees the same values, so the
					// remainder is not drawn.
					if (options.CutOffOverflow && pos.Y + size.Y > extents.Y + bounds.Y)
						break;
				}
			}

			if (!options.CutOffOverflow || pos.Y + size.Y <= extents.Y + bounds.Y)
			{
				// Draw the rest
				Vector2 drawPos = pos;
				if (options.Alignment == TextAlignments.Right)
					drawPos.X = bounds.Right - size.X;
				else if (options.Alignment == TextAlignments.Center)
					drawPos.X = drawPos.X + ((bounds.Right - bounds.X)/2 - size.X/2);

				spb.DrawString(font, currentLine, drawPos, options.Color, 0, Vector2.Zero,
						options.Scale, SpriteEffects.None, 0);
			}
		}
	}
}
