/*
 * Keeps a level's coins in a grid of 250-by-250 buckets keyed by cell coordinates, so work only
 * touches nearby cells. GenerateCoin asks the gameplay screen for empty spots, files each new coin
 * under its bucket and raises CoinCount. CollectCollidingCoins scans only the buckets under the
 * player's bounding rectangle, removes the coins it touches and lowers CoinCount by the same
 * amount. OccupiedBuckets holds the buckets that contain coins, and it limits the update,
 * collision and nearest-coin passes. Update and Draw skip buckets outside the camera and do
 * nothing while Active is false.
 */
using Microsoft.Xna.Framework;
using Sprites;
using System;
using System.Collections.Generic;
using System.Linq;
using TDEngine;

namespace Collect.Gameplay {
	class CoinManager : ICameraDrawable {
		private readonly GameplayScreen
			GS;

		private readonly Rectangle
			LevelBounds;

		private readonly Vector2
			CoinScale;

		/// <summary>
		/// The constructor creates an entry for every cell of the level grid, so Coins[bucket]
		/// works for any position inside the map.
		/// </summary>
		private readonly Dictionary<Point, List<Coin>>
			Coins = new Dictionary<Point, List<Coin>>();

		/// <summary>
		/// Used only as a set of keys; the values are always null.
		/// </summary>
		private readonly Dictionary<Point, object>
			OccupiedBuckets = new Dictionary<Point, object>();

		private readonly Point
			BucketSize = new Point( 250, 250 );

		public bool
			Active = true;

		public CoinManager( GameplayScreen gs ) {
			this.GS = gs;
			this.LevelBounds = new Rectangle( 0, 0, gs.Level.MapSize.X, gs.Level.MapSize.Y );

			// The grid has Width/250 + 1 columns and Height/250 + 1 rows. A 1000-wide map gives
			// columns 0 to 4, so a coin at exactly x = 1000 still has a bucket.
			for( int j = 0; j < LevelBounds.Width / BucketSize.X + 1; j++ ) {
				for( int k = 0; k < LevelBounds.Height / BucketSize.Y + 1; k++ ) {
					Coins.Add( new Point( j, k ), new List<Coin>() );
				}
			}
			// The scale maps the first frame of the template's first animation onto CoinHitSize. A
			// 56x56 frame gives a scale of 0.5, so the drawn coin matches its hit box.
			var firstFrame = Coin.Template.Animations[Coin.Template.Animations.Keys.First()].Frames[0].SourceFrame;
			CoinScale = new Vector2( Coin.CoinHitSize / firstFrame.Width, Coin.CoinHitSize / firstFrame.Height );
		}

		public int CoinCount { get; private set; }

		/// <summary>
		/// buf.Length must equal CoinCount.
		/// </summary>
		public void GetCoinLocations( Vector2[] buf ) {
			if( buf == null ) {
				throw new ArgumentNullException( "GetCoinLocations given null array." );
			} else if( buf.Length != CoinCount ) {
				throw new ArgumentException( "GetCoinLocations buf must be the same size as CoinCount" );
			}
			// The buffer is filled in bucket-dictionary order, which can differ from the order the
			// coins were generated in.
			int bi = 0;

			foreach( var k in Coins.Keys ) {
				foreach( var c in Coins[k] ) {
					buf[bi++] = c.Location;
				}
			}
		}
		public void GenerateCoin() {
			GenerateCoin( 1 );
		}
		public void GenerateCoin( int count ) {
			Vector2 topLeft = new Vector2( LevelBounds.X, LevelBounds.Y ),
					bottomRight = new Vector2( LevelBounds.Width, LevelBounds.Height );

			CoinCount += count;
			for( int i = 0; i < count; i++ ) {
				var pos = GS.FindEmptyLocation( Coin.CoinHitSize, true );
				// The bucket comes from truncating the position. A coin at (620, 90) goes in
				// bucket (2, 0).
				var bucket = new Point( ( int )( pos.X / BucketSize.X ), ( int )( pos.Y / BucketSize.Y ) );
				Coins[bucket].Add( new Coin( pos ) );
				OccupiedBuckets[bucket] = null;
			}
		}

		public int CollectCollidingCoins( Player player ) {
			// The player's bounding rectangle becomes an inclusive range of bucket indices. Coins
			// in buckets the rectangle only partly covers are still tested.
			var topLeft = new Point( player.Shape.BoundingRect.Left / BucketSize.X, player.Shape.BoundingRect.Top / BucketSize.Y );
			var bottomRight = new Point( player.Shape.BoundingRect.Right / BucketSize.X, player.Shape.BoundingRect.Bottom / BucketSize.Y );
			int cc = 0;
			bool playSound = true;

			for( int i = topLeft.X; i <= bottomRight.X; i++ ) {
				for( int j = topLeft.Y; j <= bottomRight.Y; j++ ) {
					var bucket = new Point( i, j );
					if( OccupiedBuckets.ContainsKey( bucket ) ) {
						for( int k = 0; k < Coins[bucket].Count; k++ ) {
							var c = Coins[bucket][k];
							Vector2 dud;
							if( player.Shape.Collision( c.Location, Coin.CoinHitSize / 2, out dud ) ) {
								++cc;
								++player.MatchCoins;
								c.SetInactive();
								// Decrementing k after RemoveAt means the coin that shifts into
								// slot k is tested next instead of being skipped.
								Coins[bucket].RemoveAt( k-- );

								// The coin sound plays at most once per call, however many coins
								// are collected together.
								if( playSound ) {
									playSound = false;
									Sounds.Play( SoundEffects.Coin );
								}

								// An emptied bucket leaves OccupiedBuckets, so later scans skip it
								// until GenerateCoin fills it again.
								if( Coins[bucket].Count < 1 ) {
									OccupiedBuckets.Remove( bucket );
								}
							}
						}
					}
				}
			}
			CoinCount -= cc;
			return cc;
		}

		public Coin GetCoinNearestTo( Vector2 loc ) {
			float closest = float.PositiveInfinity, dist;
			Coin ret = null;
			// Returns null when no coins remain. Comparing squared lengths picks the same nearest
			// coin as true distances without taking square roots.
			if( CoinCount > 0) {
				int i;
				foreach( var k in OccupiedBuckets.Keys ) {
					for( i = 0; i < Coins[k].Count; i++ ) {
						if( closest > ( dist = ( Coins[k][i].Location - loc ).LengthSquared() ) ) {
							closest = dist;
							ret = Coins[k][i];
						}
					}
				}
			}
			return ret;
		}

		public void Update( ref TimeSpan elapsed ) {
			if( !Active ) return;
			// Only coins in buckets that hold coins and are near the camera advance their
			// animation.
			foreach( var bk in OccupiedBuckets.Keys ) {
				if( isBucketOffscreen( bk ) ) {
					continue;
				}
				foreach( var c in Coins[bk] ) {
					c.Update( ref elapsed );
				}
			}
		}
		public Rectangle VisibleBounds {
			get { return Util.Utils.MaxRectangle; }
		}
		public void Draw( GameTime gt, CameraRenderInfo camInfo ) {
			if( !Active ) return;
			Vector2 pos;
			foreach( var bk in Coins.Keys ) {
				if( isBucketOffscreen( bk ) ) {
					continue;
				}
				foreach( var c in Coins[bk] ) {
					pos = camInfo.TransformWorldLocation( c.Location );
					// The camera's aspect ratio is multiplied into the fixed coin scale, so coins
					// are sized to match the camera's projection.
					c.Draw( camInfo.SpriteBatch, pos, 1, 0, this.CoinScale * camInfo.AspectRatio );
				}
			}
		}

		/// <summary>
		/// Returns true if the bucket lies entirely outside the camera's view.
		/// </summary>
		private bool isBucketOffscreen( Point p ) {
			// A bucket counts as offscreen only when it lies more than 20 units past a camera
			// edge. Bucket column 1 spans 250 to 500, so it is skipped on the left only when
			// Cam.Bounds.X is above 520.
			if( ( p.X + 1 ) * this.BucketSize.X + 20f < GS.Cam.Bounds.X ) {
				return true;
			} else if( p.X * this.BucketSize.X - 20f > GS.Cam.Bounds.Right ) {
				return true;
			} else if( ( p.Y + 1 ) * this.BucketSize.Y + 20f < GS.Cam.Bounds.Y ) {
				return true;
			} else if( p.Y * this.BucketSize.Y - 20f > GS.Cam.Bounds.Bottom ) {
				return true;
			}
			return false;
		}
	}
}
