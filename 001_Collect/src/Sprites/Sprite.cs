/*
 * Loads sprite-sheet definitions from XML into a static cache and builds animated sprites from
 * them. Init must run first: it stores the game used for content loading, and for each sheet
 * element it parses the anim, frame and frameset children into SpriteAnimation objects,
 * registering one template per comma-separated id. Create copies a cached template, and each
 * constructed sprite loads its texture through the game's content manager. Update moves the
 * current frame forward by elapsed time, takes the finished frame's values at each boundary and
 * blends toward the current frame's values between boundaries. Draw renders the current frame's
 * rectangle from the sheet.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Sprites {
	class Sprite {
		private static readonly Dictionary<string, object> XmlFileCache = new Dictionary<string, object>();
		/// <summary>
		/// Templates are keyed by sheet id. A repeated id, even across sheets, makes Dictionary.Add
		/// throw during Init.
		/// </summary>
		private static readonly Dictionary<string, Sprite> SpriteCache = new Dictionary<string, Sprite>();
		/// <summary>
		/// Set by Init; isInit is true exactly when this is non-null.
		/// </summary>
		private static Microsoft.Xna.Framework.Game game;

		public static void Init( Microsoft.Xna.Framework.Game g, string xmlfile ) {
			// A second Init with a different game instance throws.
			if( isInit && g != game ) {
				throw new NotImplementedException( "We don't know how to switch games" );
			}
			if( isInit && XmlFileCache.ContainsKey( xmlfile ) ) {
				throw new InvalidOperationException( "Init was called already for file: " + xmlfile );
			}
			game = g;

			// The path attribute of the sprites element is prefixed to every sheet source inside
			// it.
			string path = "";
			using XmlReader xml = XmlReader.Create( xmlfile );
			while( xml.Read() ) {
				if( xml.NodeType == XmlNodeType.Element || xml.NodeType == XmlNodeType.EndElement ) {
					if( xml.Name.ToLowerInvariant() == "sprites" ) {
						if( xml.NodeType == XmlNodeType.EndElement ) {
							// Reading stops at the closing sprites tag, so any later content in
							// the file is ignored.
							return;
						} else {
							if( ( path = xml["path"] ) == null ) {
								path = "";
							}
						}
					} else if( xml.Name == "sheet" && xml.NodeType == XmlNodeType.Element ) {
						Sprite[] sprites = InitSprite( xml, path );
						for( int i = 0; i < sprites.Length; i++ ) {
							SpriteCache.Add( sprites[i].Id, sprites[i] );
						}
					}
				}
			}
		}

		private static bool isInit { get { return game != null; } }
			
		private static Sprite[] InitSprite( XmlReader xml, string path ) {
			var ret = new List<Sprite>();
			if( xml.Name != "sheet" ) {
				throw new InvalidOperationException( "Not a sheet definition!" );
			}
			string id = null;
			if( ( id = xml["id"] ) == null ) {
				throw new System.Exception( "Sprite sheet has no id" );
			}
			string source = null;
			if( ( source = xml["source"] ) == null ) {
				throw new System.Exception( "Sprite sheet has no source." );
			}
			// Several ids share one set of animations. For example, id="a, b" with
			// source="x.png,y.png" gives sprite a from x.png and sprite b from y.png, and both use
			// the same animation list.
			string[] ids = id.Split( ',' );
			string[] sources = source.Split( ',' );
			if( ids.Length != sources.Length ) {
				throw new System.Exception( "If multiple ids given, number of sources must be same: " + id + " and " + source );
			}
			for( int i = 0; i < ids.Length; i++ ) {
				ids[i] = ids[i].Trim();
				sources[i] = ( path.Length > 0 ? Path.Combine( path, sources[i].Trim() ) : sources[i].Trim() );
			}

			// The sheet-wide frame size defaults to zero when absent. A frameset then needs its
			// anim element to define framesize.
			Vector2 defsize = ( xml["framesize"] == null ? Vector2.Zero : Util.Utils.ParseVector2( xml["framesize"] ) );

			Point framesize = new Point( ( int )defsize.X, ( int )defsize.Y );

			List<SpriteAnimation> anims = new List<SpriteAnimation>();

			// Reads up to the closing sheet tag. Any other closing tag is passed over, and any
			// child element other than anim throws.
			while( xml.Read() ) {
				if( xml.NodeType == XmlNodeType.EndElement ) {
					if( xml.Name != "sheet" ) {
						continue;
					} else {
						break;
					}
				} else if( xml.NodeType == XmlNodeType.Element ) {
					if( xml.Name != "anim" ) {
						throw new Exception( "Unhandled Xml element in Sprite init: " + xml.Name );
					}
					anims.Add( InitAnimation( xml, framesize ) );
				}
			}

			for( int i = 0; i < ids.Length; i++ ) {
				ret.Add( new Sprite( ids[i], sources[i], anims ) );
			}
			return ret.ToArray();
		}

		private static SpriteAnimation InitAnimation( XmlReader xml, Point frameSizeDefault ) {
			if( xml.Name != "anim" ) {
				throw new InvalidOperationException( "Not an anim definition!" );
			}
			string id;
			if( ( id = xml["id"] ) == null ) {
				throw new System.Exception( "Animation has no id" );
			}

			// Looping is on only when the attribute equals "true", ignoring case and surrounding
			// spaces.
			bool loop = ( xml["loop"] == null ? false : ( xml["loop"].Trim().ToLowerInvariant() == "true" ) );

			Point framesize = frameSizeDefault;

			Point offset = Point.Zero;
			Vector2 tmp;
			if( xml["framesize"] != null ) {
				tmp = Util.Utils.ParseVector2( xml["framesize"] );
				framesize = new Point( ( int )tmp.X, ( int )tmp.Y );
			}
			if( xml["offset"] != null ) {
				tmp = Util.Utils.ParseVector2( xml["offset"] );
				offset = new Point( ( int )tmp.X, ( int )tmp.Y );
			}

			var frames = new List<SpriteFrame>();

			while( xml.Read() ) {
				if( xml.NodeType == XmlNodeType.EndElement && xml.Name == "anim" ) {
					break;
				} else if( xml.NodeType == XmlNodeType.Element ) {
					if( xml.Name == "frameset" ) {
						// A frameset derives its rectangles from grid cells, so it cannot work
						// without a frame size.
						if( framesize == Point.Zero ) {
							throw new Exception( "Must define framesize to use frameset in anim: " + id );
						}
						frames.AddRange( readFrameset( xml, framesize, offset ) );
					} else if( xml.Name == "frame" ) {
						frames.Add( readFrame( xml, framesize, offset ) );
					} else {
						throw new Exception( "Unhandled xml element in Animation init: " + xml.Name ); 
					}
				}
			}

			return new SpriteAnimation( id, loop, frames.ToArray() );           
		}
		private static SpriteFrame[] readFrameset( XmlReader xml, Point framesize, Point offset ) {
			if( xml.NodeType != XmlNodeType.Element ) {
				throw new System.Exception( "Not an element in readFrame: " + xml.NodeType );
			}
			if( xml.Name != "frameset" ) {
				throw new System.Exception( "Not a frame element in readFrame: " + xml.Name );
			}
			if( framesize.X == 0 || framesize.Y == 0 ) {
				throw new System.Exception( "Cannot use pos in frameset if framesize is " + framesize );
			}

			if( xml["pos0"] == null ) {
				throw new System.Exception( "frameset missing pos0" );
			}
			if( xml["pos1"] == null ) {
				throw new System.Exception( "frameset missing pos1" );
			}

			var pos0 = Util.Utils.ParseVector2( xml["pos0"] );
			var pos1 = Util.Utils.ParseVector2( xml["pos1"] );
			var p0 = new Point( ( int )pos0.X, ( int )pos0.Y );
			var p1 = new Point( ( int )pos1.X, ( int )pos1.Y );

			if( p0.X > p1.X || p0.Y > p1.Y ) {
				throw new System.Exception( "frameset pos0 cannot be greater than pos1:" + p0 + ", " + p1 );
			}

			// Cells are numbered row by row. With pos0 = (1,0) and pos1 = (3,1), hspan is 3 and
			// there are 6 frames; cell (2,1) lands at index (2-1) + (1-0)*3 = 4.
			int hspan = ( 1 + p1.X - p0.X );
			int nframes = hspan * ( 1 + p1.Y - p0.Y );

			var frames = new SpriteFrame[nframes];

			// Defaults, if not defined
			if( xml["dur"] == null ) {
				throw new Exception( "frameset must define a duration (dur)" );
			}
			// dur is in seconds, so "0.1" becomes a 100 ms frame.
			TimeSpan dur = TimeSpan.FromSeconds( Util.Utils.ParseFloat( xml["dur"] ) );

			float rotation = 0;
			Vector2 scale = Vector2.One;
			Vector2 frameOffset = Vector2.Zero;
			Color color = Color.White;
			SpriteEffects flip = 0;

			// One set of options applies to every frame in the frameset.
			readFrameOptions( xml, ref scale, ref rotation, ref frameOffset, ref color, out flip );

			for( int y = p0.Y; y <= p1.Y; y++ ) {
				for( int x = p0.X; x <= p1.X; x++ ) {
					var rect = new Rectangle( x * framesize.X + offset.X, y * framesize.Y + offset.Y, framesize.X, framesize.Y );
					int i = ( x - p0.X ) + ( y - p0.Y ) * hspan;
					frames[i] = new SpriteFrame( rect, dur, scale, frameOffset, rotation, flip, color );
				}
			}
			return frames;
		}

		private static SpriteFrame readFrame( XmlReader xml, Point framesize, Point offset ) {
			if( xml.NodeType != XmlNodeType.Element ) {
				throw new System.Exception( "Not an element in readFrame: " + xml.NodeType );
			}
			if( xml.Name != "frame" ) {
				throw new System.Exception( "Not a frame element in readFrame: " + xml.Name );
			}
			if( xml["pos"] != null && ( framesize.X == 0 || framesize.Y == 0 ) ) {
				throw new System.Exception( "Cannot use pos in frame when framesize is " + framesize );
			}
			if( xml["pos"] != null && xml["rect"] != null ) {
				throw new System.Exception( "Cannot use both pos and rect to define frame" );
			}
			Rectangle rect = Rectangle.Empty;
			Vector2 pos;
			Vector4 rectValues;
			if( xml["pos"] != null ) {
				pos = Util.Utils.ParseVector2( xml["pos"] );
				// pos is a cell index in frame-size units plus the anim offset. rect gives pixel
				// x, y, width and height directly.
				rect = new Rectangle( ( int )pos.X * framesize.X + offset.X, ( int )pos.Y * framesize.Y + offset.Y, framesize.X, framesize.Y );
			} else if( xml["rect"] != null ) {
				rectValues = Util.Utils.ParseVector4( xml["rect"] );
				rect = new Rectangle( ( int )rectValues.X, ( int )rectValues.Y, ( int )rectValues.Z, ( int )rectValues.W );
			} else {
				throw new System.Exception( "frame must define pos or rect" );
			}

			// Defaults, if not defined
			if( xml["dur"] == null ) {
				throw new Exception( "frame must define a duration (dur)" );
			}
			TimeSpan dur = TimeSpan.FromSeconds( Util.Utils.ParseFloat( xml["dur"] ) );

			float rotation = 0;
			Vector2 scale = Vector2.One;
			Vector2 frameOffset = Vector2.Zero;
			Color color = Color.White;
			SpriteEffects flip = 0;

			readFrameOptions( xml, ref scale, ref rotation, ref frameOffset, ref color, out flip );

			return new SpriteFrame( rect, dur, scale, frameOffset, rotation, flip, color );
		}

		private static void readFrameOptions( XmlReader xml, ref Vector2 scale, ref float rotate, ref Vector2 offset, ref Color color, out SpriteEffects flip ) {
			flip = 0;
			if( xml.NodeType != XmlNodeType.Element ) {
				throw new Exception( "readFrameOptions called on unexpected xml reader: " + xml.NodeType );
			}
			if( xml.Name != "frame" && xml.Name != "frameset" ) {
				throw new Exception( "readFrameOptions called on unexpected xml element: " + xml.Name );
			}
			if( xml["scale"] != null ) {
				// A single number scales both axes: "2" gives (2,2), while "1,2" gives (1,2).
				scale = ( xml["scale"].Contains( "," )
						? Util.Utils.ParseVector2( xml["scale"] )
						: Vector2.One * Util.Utils.ParseFloat( xml["scale"] ) );
			}
			if( xml["rotate"] != null ) {
				// The value is given in degrees and stored in radians: 90 becomes pi/2.
				rotate = MathHelper.TwoPi * Util.Utils.ParseFloat( xml["rotate"] ) / 360f;
			}
			if( xml["offset"] != null ) {
				offset = Util.Utils.ParseVector2( xml["offset"] );
			}
			// Spaces are removed and case is ignored. Any "x" flips horizontally and any "y" flips
			// vertically, so "x, y" sets both.
			string flips = ( xml["flip"] == null ? "" : xml["flip"].Replace( " ", "" ).ToLowerInvariant() );
			if( flips.Contains( "x" ) ) {
				flip |= SpriteEffects.FlipHorizontally;
			}
			if( flips.Contains( "y" ) ) {
				flip |= SpriteEffects.FlipVertically;
			}
			if( xml["color"] != null ) {
				// Four components are tried first; if that parse throws, three components are used
				// instead.
				try {
					var v4 = Util.Utils.ParseVector4( xml["color"] );
					color = new Color( v4 );
				} catch {
					color = new Color( Util.Utils.ParseVector3( xml["color"] ) );
				}
			}
		}

		public static Sprite Create( string sheetId ) {
			if( !isInit ) {
				throw new ArgumentException( "You must call Sprite.Init before creating." );
			}
			Sprite template;
			if( !SpriteCache.TryGetValue( sheetId, out template ) ) {
				throw new ArgumentException( "No sheetId=" + sheetId );
			}
			// Each call returns a new Sprite with its own playback state. It shares the template's
			// SpriteAnimation objects.
			return new Sprite( template.Id, template.SheetSourceFile, template.Animations.Values );
		}


		public readonly string Id;
		public readonly string SheetSourceFile;

		public readonly Dictionary<string, SpriteAnimation> Animations = new Dictionary<string, SpriteAnimation>();

		public readonly Texture2D Sheet;

		/// <summary>
		/// -1 means no frame is selected. Update is skipped until SetAnimation runs, and both Draw
		/// methods skip any index outside the frame array.
		/// </summary>
		public int AnimationFrame = -1;

		public TimeSpan FrameElapsed = TimeSpan.Zero;

		public Color FrameColor = Color.White;

		public Vector2 FrameOffset;

		public float FrameRotation;

		public Vector2 FrameScale = Vector2.One;

		#region Ctors
		public Sprite( string id, string sheetSourceFile, IEnumerable<SpriteAnimation> anims ) {
			if( !isInit ) {
				throw new InvalidOperationException( "Must call Sprite.Init before using Sprites." );
			}

			Id = id;
			SheetSourceFile = sheetSourceFile;
			// Each construction, including every Create call, requests the texture from the game's
			// content manager.
			Sheet = game.Content.Load<Texture2D>( sheetSourceFile );
			foreach( var anim in anims ) {
				// Two animations with the same id on one sheet make Add throw.
				Animations.Add( anim.Id, anim );
			}
		}
		#endregion

		EventHandler
			animationComplete = null;
		public event EventHandler AnimationComplete {
			add {
				EventHandler current = animationComplete;
				EventHandler read;
				// The delegate is swapped without a lock: CompareExchange retries until no other
				// thread changed it between the read and the swap. The remove accessor works the
				// same way.
				do {
					read = current;
					current = System.Threading.Interlocked.CompareExchange( ref animationComplete, ( EventHandler )Delegate.Combine( read, value ), read );
				} while( current != read );
			}
			remove {
				EventHandler current = animationComplete;
				EventHandler read;
				do {
					read = current;
					current = System.Threading.Interlocked.CompareExchange( ref animationComplete, ( EventHandler )Delegate.Remove( read, value ), read );
				} while( current != read );
			}
		}

		public string AnimationId {
			get;
			protected set;
		}
		public void SetAnimation( string animId ) {
			SetAnimation( animId, false );
		}
		public void SetAnimation( string animId, bool resetFrameTime ) {
			if( !Animations.ContainsKey( animId ) ) {
				throw new ArgumentException( "animId not defined: " + animId );
			}
			AnimationId = animId;
			// The frame resets to 0, but leftover FrameElapsed carries into the new animation
			// unless resetFrameTime is true.
			AnimationFrame = 0;
			if( resetFrameTime ) {
				FrameElapsed = TimeSpan.Zero;
			}
		}
		public void Update( TimeSpan ts ) {
			Update( ref ts );
		}
		public virtual void Update( ref TimeSpan elapsed ) {
			if( AnimationId == null ) {
				return;
			}
			var anim = Animations[AnimationId];
			// At most one frame advances per call. With a 0.1 s frame, FrameElapsed 0.08 and
			// elapsed 0.05, the total reaches 0.13; the finished frame's values are taken, 0.03
			// carries over and the next frame starts.
			if( ( FrameElapsed += elapsed ) >= anim.Frames[AnimationFrame].Duration ) {
				FrameColor = anim.Frames[AnimationFrame].Color;
				FrameScale = anim.Frames[AnimationFrame].Scale;
				FrameOffset = anim.Frames[AnimationFrame].Offset;
				FrameRotation = anim.Frames[AnimationFrame].Rotation;
				FrameElapsed -= anim.Frames[AnimationFrame].Duration;

				++AnimationFrame;
				if( AnimationFrame >= anim.Frames.Length ) {
					if( anim.IsLooped ) {
						AnimationFrame = 0;
					} else {
						// A non-looped animation clears AnimationId, which stops later updates and
						// draws, and then raises AnimationComplete.
						AnimationId = null;
						if( animationComplete != null ) {
							animationComplete( this, new EventArgs() );
						}
					}
				}
			} else {
				// Between frame boundaries the displayed values move gradually toward the current
				// frame's targets.
				updateFrameVars( elapsed );
			}
		}
		private void updateFrameVars( TimeSpan elapsed ) {
			if( AnimationId == null || AnimationFrame < 0 || AnimationFrame >= Animations[AnimationId].Frames.Length ) {
				return;
			}
			var frame = Animations[AnimationId].Frames[AnimationFrame];
			// left is the time already spent in this frame before the current call.
			var left = FrameElapsed - elapsed;
			if( left < TimeSpan.Zero ) {
				// Animation frame already finished; should've reset these vars already
				return;
			}
			// amount is elapsed divided by the time that was left in the frame. With a 0.1 s
			// frame, left 0.04 and elapsed 0.02, amount is 0.02 / 0.06 = 1/3, so each step covers
			// its share of the remaining gap and the values reach the target at the frame's end.
			float amount = Math.Max( 0f, ( float )( elapsed.TotalSeconds / ( frame.Duration.TotalSeconds - left.TotalSeconds ) ) );
			FrameScale = Vector2.Lerp( FrameScale, frame.Scale, amount );
			FrameOffset = Vector2.Lerp( FrameOffset, frame.Offset, amount );
			FrameRotation = MathHelper.Lerp( FrameRotation, frame.Rotation, amount );
			FrameColor = Color.Lerp( FrameColor, frame.Color, amount );
		}

		public void Draw( SpriteBatch sb, Rectangle position, float alpha, float rotation ) {
			var pos = new Vector2( position.Center.X, position.Center.Y );
			var scale = Vector2.Zero;

			if( AnimationId != null && AnimationFrame >= 0 && AnimationFrame < Animations[AnimationId].Frames.Length ) {
				var frame = Animations[AnimationId].Frames[AnimationFrame];

				// The scale stretches the source frame to fill the given rectangle. It stays zero
				// when no frame is valid, in which case the next Draw returns without drawing.
				scale = new Vector2( position.Width / ( float )frame.SourceFrame.Width, position.Height / ( float )frame.SourceFrame.Height );
			}
			Draw( sb, pos, alpha, rotation, scale );
		}

		public virtual void Draw( SpriteBatch sb, Vector2 position, float alpha, float rotation, Vector2 scale ) {
			// If not animating, don't draw
			if( AnimationId == null || AnimationFrame < 0 || AnimationFrame >= Animations[AnimationId].Frames.Length ) {
				return;
			}
			SpriteFrame frame = Animations[AnimationId].Frames[AnimationFrame];
			// The origin is the frame centre, so the position marks the sprite's centre and
			// rotation pivots there.
			Vector2 origin = new Vector2( frame.SourceFrame.Width / 2f, frame.SourceFrame.Height / 2f );
			// FrameOffset is in source-frame pixels and is scaled with the sprite, so the offset
			// keeps its proportion at any size.
			var offset = scale * FrameOffset;

			sb.Draw( this.Sheet, position + offset, frame.SourceFrame, FrameColor * alpha, FrameRotation + rotation, origin, scale * FrameScale, frame.FlipEffects, 0 );
		}
	}
}
