/*
 * Defines the enemy types for the gameplay screen: an abstract base that runs physics, wall
 * collision response, animation choice, drawing and floating damage numbers, plus seven concrete
 * enemies that steer by setting Acceleration. Each subclass Update sets Acceleration (and
 * sometimes a waypoint) and then calls the base Update. The base Update zeroes motion when AI is
 * off, runs the inherited physics, corrects against the level's wall set picked by
 * LevelWallsIndex, and syncs the sprite, bullet box and damage timers. Two static tables are
 * shared by every enemy: a registry of type indices and a cache of each wall's bucket-cell range,
 * which GetCollisions uses to skip far walls. Pathing subclasses walk the level's Pathfinder
 * graphs by repeatedly taking a node's PathData entry toward a goal node.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Sprites;

using Util;
using TDEngine;

namespace Collect.Gameplay
{
	internal abstract class Enemy : PlayableAgent, ICameraDrawable
	{
        /// <summary>
        /// The first enemy built for each type index is stored here and kept; a later enemy with
        /// the same index but a different concrete type makes the constructor throw.
        /// </summary>
        private static Dictionary<int, Enemy> EnemyTypes = new Dictionary<int, Enemy>();

        private static Color HardColor = new Color( 255, 190, 175 );

        /// <summary>
        /// Padding in world units added around each wall's bounding rectangle before it is turned
        /// into bucket cells, so an enemy in a cell next to a wall still tests against it.
        /// </summary>
        internal const float WallCellMargin = 35f;
        /// <summary>
        /// Static cache from wall shape to its inclusive range of bucket cells, filled lazily by
        /// GetWallCells and shared by all enemies; nothing here removes entries.
        /// </summary>
        internal static readonly Dictionary<PhysicalShape, Rectangle> WallCells = new Dictionary<PhysicalShape, Rectangle>();

        // represents numeric damage the enemy displays when hit
        private class DisplayDamage
        {
            public readonly string Damage;
            public readonly Vector2 Start, End;
            /// <summary>
            /// Counts down from one second; UpdateDamage removes the entry once it reaches zero or
            /// below.
            /// </summary>
            public TimeSpan DisplayTime = Utils.OneSecond;
            public DisplayDamage( int dmg, Vector2 startOffset )
            {
                Damage = dmg + "";
                Start = startOffset;
                // The number drifts 25 units up and left by 15 times RandomFloat(); for example,
                // RandomFloat() of 0.4 gives End = Start + (-6, -25).
                End = Start + Vector2.UnitY * -25 + Vector2.UnitX * 30 * -.5f * Utils.RandomFloat();
            }

            public float Alpha
            {
                get
                {
                    // Fully opaque until the last tenth of a second, then fades with the remaining
                    // milliseconds; 50 ms left gives alpha 0.5.
                    return DisplayTime > Utils.TenthSecond
                        ? 1 : DisplayTime.Milliseconds / 100f;
                }
            }

            public Vector2 Location
            {
                get
                {
                    // The lerp factor is 3 × (1 − remaining seconds): 0 at one second left, 1 at
                    // about 0.667 s, and above 1 after that (0.5 s left gives 1.5), so the number
                    // keeps moving past End along the same line.
                    return Vector2.Lerp( Start, End, 3 * ( 1 - (float)DisplayTime.TotalSeconds ) );
                }
            }
        }

        public readonly GameplayScreen GS;
        /// <summary>
        /// Separate from the physical shape: it is recentred on Location every Update, and its size
        /// sets how big the shadow is drawn.
        /// </summary>
        public readonly RectangleObject BulletBox;

        public readonly ActiveSprite ASprite;
        public readonly int EnemyTypeIndex;

        /// <summary>
        /// Selects which wall set GS.Level.GetWalls returns for collision correction; 0 by default,
        /// while Bird and Flyer set it to 1.
        /// </summary>
        protected int LevelWallsIndex = 0;

        public float Health = 1;
        public bool AiEnabled = true;

        private readonly List<DisplayDamage> Damage = new List<DisplayDamage>();

        /// <summary>
        /// Grid cell of this enemy in units of GameplayScreen.EnemyBucket; GetCollisions compares
        /// it with each wall's cached cell range.
        /// </summary>
        internal Point Bucket = Point.Zero;

        /// <summary>
        /// The physical shape is a diameter-by-diameter square at location. In hard mode, and only
        /// when gs is non-null, the sprite sheet id gets a "-hard" suffix. The sprite starts on the
        /// "front-walk" animation.
        /// </summary>
        public Enemy( int index, GameplayScreen gs, string sheetId, Vector2 location, float diameter, Vector2 bulletBoxSize )
            : base( new RectangleObject( location, diameter, diameter ) )
        {
            GS = gs;
            
            string sId = sheetId + ( gs != null && gs.IsHardMode ? "-hard" : "" );
            ASprite = new ActiveSprite( Sprite.Create( sId ), this.Location );
            ASprite.FrameColor = Color.Transparent;
            ASprite.SetAnimation( "front-walk" );
            
            BulletBox = new RectangleObject( this.Location, bulletBoxSize.X, bulletBoxSize.Y );

            Friction = 400;
            RenderScale = 1;

            EnemyTypeIndex = index;
            // Registers this type index on first use, and checks later constructions against the
            // stored instance's runtime type.
            if( !EnemyTypes.ContainsKey( index ) )
                EnemyTypes[index] = this;
            else if( EnemyTypes[index].GetType() != GetType() )
                throw new Exception( "Two different enemies, same index." );
        }

        public float RenderScale { get; protected set; }

        public void RegisterDamage( float actualDamage )
        {
        }

        internal void UpdateDamage( ref TimeSpan ts )
        {
            // Decrements each entry's remaining time by ts. After a RemoveAt, i steps back so that
            // the entry shifted into slot i is still processed.
            for( int i = 0; i < Damage.Count; i++ )
            {
                DisplayDamage dd = Damage[i];
                if( ( dd.DisplayTime -= ts ) <= TimeSpan.Zero )
                    Damage.RemoveAt( i-- ); // process this i again
            }
        }

        internal void DrawDamage( CameraRenderInfo camInfo )
        {
            // Each number is drawn at the sprite's screen position plus its animated offset scaled
            // by the camera aspect. It is drawn twice: black one pixel down-right, then red on
            // top, centred on its text and scaled to 0.42 × aspect.X.
            SpriteFont Font = GS.Owner.Font;
            Vector2 offSet = camInfo.TransformWorldLocation( ASprite.Location );
            Vector2 aspect = camInfo.AspectRatio;

            for( int i = 0; i < Damage.Count; i++ )
            {
                Vector2 loc = offSet + aspect * Damage[i].Location;
                
                camInfo.SpriteBatch.DrawString( Font, Damage[i].Damage, loc + Vector2.One,
                    Color.Black, 0, Utils.GetCenter( Font, Damage[i].Damage ),
                    aspect.X * .42f, SpriteEffects.None, 0 );
                camInfo.SpriteBatch.DrawString( Font, Damage[i].Damage, loc,
                    Color.Red, 0, Utils.GetCenter( Font, Damage[i].Damage ),
                    aspect.X * .42f, SpriteEffects.None, 0 );
            }

        }

        /// <summary>
        /// Called after AI update.
        /// </summary>
        public override void Update( GameTime gt )
        {
            // Subclasses set Acceleration before calling this, so it runs after their AI step.
            TimeSpan ts = gt.ElapsedGameTime;

            // With AI disabled, the Acceleration a subclass just set is discarded, and the enemy
            // stays still apart from collision pushes.
            if( !AiEnabled )
                Velocity = Acceleration = Vector2.Zero;

            base.Update( gt );

            // A non-zero correction means the physics step moved the enemy into one of the
            // selected walls and the shape was pushed back out.
            Vector2 correct = PerformCollisionCorrection( GS.Level.GetWalls( LevelWallsIndex ).Walls );
            if( correct != Vector2.Zero )
                OnWallCollision( correct );

            # region ActiveSprite
            String animId = GetAnimation();
            // Only switches animation when the id changes, so the current animation is not
            // restarted every frame.
            if( ASprite.AnimationId != animId )
                ASprite.SetAnimation( animId );
            
            // The sprite follows the physics location. Subclasses may shift ASprite.Location after
            // this call, as Behemoth does.
            ASprite.Location = this.Location;
            ASprite.Update( ts );
            # endregion

            BulletBox.Center = this.Location;

            UpdateDamage( ref ts );
        }

        /// <summary>
        /// The velocity is projected onto the correction direction and scaled by 0.92, added to a
        /// 400-unit push along that direction, and the sum is halved. For example, correction
        /// (0,-5) and velocity (100,50) give a projection factor of -250/25 = -10, a reflect of
        /// (0,46), a push of (0,-400), and a new velocity of (0,-177). The sideways motion is
        /// dropped.
        /// </summary>
        protected virtual void OnWallCollision( Vector2 correctVect )
        {
            // calculate reflection vector
            Vector2 reflect = 0.92f * correctVect * Vector2.Dot( Velocity, correctVect ) / Vector2.Dot( correctVect, correctVect );
            Vector2 wallMove = Vector2.Normalize( correctVect ) * 400;
            Velocity = ( wallMove + reflect ) * .5f;
        }

        /// <summary>
        /// Zero velocity gives "stand". Otherwise the larger axis of velocity picks the direction,
        /// with ties going to the vertical axis, so velocity (30,-30) yields "back-walk".
        /// </summary>
        protected virtual String GetAnimation()
        {
            if( this.Velocity == Vector2.Zero )
                return "stand";

            String anim = "front";

            if( Math.Abs( this.Velocity.Y ) >= Math.Abs( this.Velocity.X ) )
                anim = this.Velocity.Y < 0 ? "back" : "front";
            else
                anim = this.Velocity.X < 0 ? "left" : "right";

            anim += "-walk";

            return anim;
        }

        /// <summary>
        /// A maxDist of zero or less means no real limit, because the squared-distance cap is 1e10
        /// (about 100000 units). The comparison is strict, so on equal distances the earlier player
        /// in GS.Players wins. Returns null when no player passes the filters within range.
        /// </summary>
        protected Player GetClosestPlayer( bool includeDead, bool includeInvincible, float maxDist )
        {
            float dsq = maxDist <= 0 ? 10000000000f : maxDist * maxDist;
            Player closestTarget = null;
            float dSquared;

            foreach( Player p in GS.Players )
            {
                if( p.IsDead && !includeDead ) continue;
                
                // "Invinciblility: The incredibly powerful monsters - Boogies, Behemoths and Zombies -
                // will not target a player who is in the middle of performing actions"
                if( p.Invincible > TimeSpan.Zero && !includeInvincible ) continue;
                
                // "boogies will target the player who is closest to their location"
                if( dsq > ( dSquared = ( p.Location - Location ).LengthSquared() ) )
                {
                    dsq = dSquared;
                    closestTarget = p;
                }
            }

            return closestTarget;
        }

        protected Pathfinder Paths
        {
            get { return GS.Level.Paths; }
        }

        public Rectangle VisibleBounds
        {
            get
            {
                // Rectangle.Inflate grows each side, so the bounds extend 100 units left and right
                // and 150 units up and down beyond the shape.
                Rectangle rect = Shape.BoundingRect;
                rect.Inflate( 100, 150 );
                return rect;
            }
        }

        public void Draw( GameTime gt, CameraRenderInfo camInfo )
        {
            // The on-camera test uses only the enemy's centre. Damage numbers are drawn in both
            // branches.
            if( camInfo.IsOnCamera( this.Location ) )
            {
                // offset is where the enemy is on the screen
                Vector2 offset = camInfo.TransformWorldLocation( ASprite.Location );
                // this is the aspect ratio
                Vector2 aspect = camInfo.AspectRatio;

                # region DrawShadow
                Vector2 boxSize = BulletBox.Size;

                // shadow origin
                Vector2 sdwOffset = offset + Vector2.UnitY * ( aspect.Y * boxSize.Y ) * .5f;
                // aspect ratio
                Vector2 sdwAsp = new Vector2( .9f, .62f ) * ( boxSize.X / G.Inst.ShadowCircle.Width );

                // Shadow opacity is 18% black, multiplied by the sprite's own alpha, so it fades
                // with the sprite.
                camInfo.SpriteBatch.Draw( G.Inst.ShadowCircle, sdwOffset, null,
                  Color.Black * ( 0.18f * ASprite.Alpha ), 0f, Utils.GetCenter( G.Inst.ShadowCircle ),
                  sdwAsp * aspect, SpriteEffects.None, 0 );
                # endregion

                ASprite.Draw(

                  camInfo.SpriteBatch, offset, ASprite.Alpha, ASprite.Rotation, aspect * RenderScale );
            }
            else
                // draw an arrow that points to the enemy
                drawArrow( camInfo );

            DrawDamage( camInfo );
        }

        /// <summary>
        /// Builds a red V in world space just inside the camera edge nearest the enemy, with its
        /// point (the tail) on the enemy's side. Two straight-edge cases put the tail 20 units
        /// inside the top or bottom edge, or 50 units inside the left or right edge. Head and wing
        /// sit 12 units to either side and 12 units inward.
        /// </summary>
        private void drawArrow( CameraRenderInfo caminfo )
        {
            Rectangle camBounds = caminfo.WorldBounds;
            
            Vector2 arrowTail = Vector2.Zero;
            Vector2 arrowHead = Vector2.Zero;
            Vector2 arrowWing = Vector2.Zero;

            # region ArrowAlignment
            // When the enemy is horizontally within the camera, the arrow sits on the top or
            // bottom edge at the enemy's X.
            if( camBounds.Left <= this.Location.X && camBounds.Right >= this.Location.X )
            {
                // within x bounds, left to right
                arrowTail.X = this.Location.X;
                arrowHead.X = -12 + arrowTail.X;
                arrowWing.X = 12 + arrowTail.X;
                if( this.Location.Y <= camBounds.Top )
                {
                    // above y bounds
                    arrowHead.Y =
                    arrowWing.Y = 12 + ( arrowTail.Y = camBounds.Top + 20 );
                }
                else
                {
                    // y is below camBounds.Bottom
                    arrowHead.Y =
                    arrowWing.Y = -12 + ( arrowTail.Y = camBounds.Bottom - 20 );
                }
            }
            else if( camBounds.Top <= this.Location.Y && camBounds.Bottom >= this.Location.Y )
            {
                // pT is within the y bounds of the screen
                arrowTail.Y = Location.Y;
                arrowHead.Y = -12 + arrowTail.Y;
                arrowWing.Y = 12 + arrowTail.Y;
                if( Location.X <= camBounds.Left )
                {
                    // pT's x is to the left of the screen
                    arrowHead.X =
                      arrowWing.X = 12 + ( arrowTail.X = camBounds.Left + 50 );
                }
                else
                {
                    // pT's x is to the right of the screen
                    arrowHead.X =
                      arrowWing.X = -12 + ( arrowTail.X = camBounds.Right - 50 );
                }
            }
            else
            {
                // pT is not within x or y bounds of the screen
                arrowTail.X = this.Location.X <= camBounds.Left
                                ? camBounds.Left + 50
                                : camBounds.Right - 50;

                // Corner case: the tail sits at the nearest inset corner. The head is 16.8 units
                // vertically and the wing 16.8 units horizontally toward the camera centre, so the
                // two lines form an L pointing at the corner.
                arrowTail.Y = Location.Y <= camBounds.Top
                                ? camBounds.Top + 20
                                : camBounds.Bottom - 20;

                arrowHead = arrowTail
                            + Vector2.UnitY * 16.8f
                                 * Math.Sign( camBounds.Center.Y - this.Location.Y );
                arrowWing = arrowTail
                            + Vector2.UnitX * 16.8f
                                 * Math.Sign( camBounds.Center.X - this.Location.X );
            }
            # endregion

            // transform the arrow position & points from world space to camera space
            Vector2 pT = caminfo.TransformWorldLocation( arrowTail );
            // All three points go through the same world-to-screen transform, so the arrow scales
            // with the camera.
            Vector2 pH = caminfo.TransformWorldLocation( arrowHead );
            Vector2 pWing = caminfo.TransformWorldLocation( arrowWing );

            // draw the arrow lines
            Utils.DrawLine( caminfo.SpriteBatch, pT, pH, 2.5f, Color.Red );
            // Both lines start at the tail, drawn 2.5 wide.
            Utils.DrawLine( caminfo.SpriteBatch, pT, pWing, 2.5f, Color.Red );
        }

        /// <summary>
        /// Overwrites the caller's list. The narrow-phase collidesWith test runs only for walls
        /// whose padded cell range contains Bucket, with both ends of the range inclusive.
        /// </summary>
        public override void GetCollisions( IEnumerable<PhysicalShape> objects, List<CollisionInfo> collisions )
        {
            collisions.Clear();

            foreach( PhysicalShape obj in objects )
            {
                Rectangle wallCells = GetWallCells( obj );
                if( wallCells.Left <= Bucket.X && wallCells.Right >= Bucket.X
                    && wallCells.Top <= Bucket.Y && wallCells.Bottom >= Bucket.Y )
                {
                    Vector2 dir;
                    if( collidesWith( obj, out dir ) ) collisions.Add( new CollisionInfo( obj, dir ) );
                }
            }
        }

        /// <summary>
        /// Divides the wall's bounding rectangle, padded by WallCellMargin, by the bucket size and
        /// truncates. With a bucket size of 100, a wall at X=200,Y=0,W=50,H=300 gives X=1, Y=0
        /// (-35/100 truncates to 0), Width=2-1=1, Height=3-0=3. The inclusive test in GetCollisions
        /// then covers cells x 1..2 and y 0..3.
        /// </summary>
        private Rectangle GetWallCells( PhysicalShape wall )
        {
            Rectangle wc;
            if( WallCells.TryGetValue( wall, out wc ) )
                return wc;

            Rectangle brect = wall.BoundingRect;
            wc = new Rectangle( (int)( ( brect.X - WallCellMargin ) / GameplayScreen.EnemyBucket ),
                                (int)( ( brect.Y - WallCellMargin ) / GameplayScreen.EnemyBucket ), 1, 1 );

            wc.Width = (int)( ( brect.Right + WallCellMargin ) / GameplayScreen.EnemyBucket ) - wc.X;
            wc.Height = (int)( ( brect.Bottom + WallCellMargin ) / GameplayScreen.EnemyBucket ) - wc.Y;

            // Cached on the first lookup, so a wall's range is computed once and reused by every
            // enemy.
            WallCells.Add( wall, wc );
            return wc;
        }
    }

	internal class Boogie : Enemy
	{
        /// <summary>
        /// Corner waypoints as fractions of the map size, 14% in from each edge, used in this order
        /// when there is no player to chase.
        /// </summary>
        private static readonly Vector2[] Targets = new Vector2[]
        {
          new Vector2( .14f, .14f ),
          new Vector2( .14f, .86f ),
          new Vector2( .86f, .86f ),
          new Vector2( .86f, .14f )
        };

		// the boogie is the most common enemy on the map
		// "The Boogie enemy type always moves towards the nearest player,
		// and bounces off walls whenever it hits them. When no players are alive,
		// the Boogie will move through each of the four corners of the room in turn."

		public Boogie( GameplayScreen gs, Vector2 location )
			: base( 0, gs, "Boogie" + Utils.Random.Next( 2 ), location, 18, Vector2.One * 28 )
		{
			MaxSpeed = 130;
            // Hard mode also needs gs to be non-null. The same pattern sets health in every
            // subclass.
            Health = gs != null && gs.IsHardMode ? 2.3f : .5f;
		}

        public override void Update( GameTime gt )
        {
            // Targets the nearest player, skipping dead and invincible players, with no range
            // limit.
            Player p = this.GetClosestPlayer( false, false, 0 );

            // grab the target a player!
            Vector2 targetLoc = p == null ? Vector2.Zero : p.Location;

            // no player? move corner to corner
            if( targetLoc == Vector2.Zero )
                targetLoc = new Vector2( GS.Level.MapSize.X, GS.Level.MapSize.Y )
                            * Targets[( gt.TotalGameTime.Minutes + gt.TotalGameTime.Seconds / 2 ) % 4];

            Acceleration = Vector2.Normalize( targetLoc - Location ) * 800;

            base.Update( gt );
        }

        protected override void OnWallCollision( Vector2 correctVect )
        {
            // Replaces the velocity with a 700-unit kick along the wall's push-out direction, in
            // place of the base blend.
            Velocity = Vector2.Normalize( correctVect ) * 700;
        }
	}

	/// <summary>
	/// Chases a player within range directly, otherwise patrols the path graph, preferring
	/// neighbours that are some player's nearest node.
	/// </summary>
	internal class GolemJr : Enemy
	{
        public GolemJr( GameplayScreen gs, Vector2 location )
            : base( 1, gs, "Golem", location, 25, new Vector2( 28, 36 ) )
        {
            RenderScale = .54f;
            MaxSpeed = 160;
            Health = gs != null && gs.IsHardMode ? 5 : 1.5f;
        }

        private bool stuck = false;
        private PathNode nodeTarget = null;
        public override void Update( GameTime gt )
        {
            Vector2 oldPt = Location;

            // The search radius is 300, halved to 150 after a frame in which the golem barely
            // moved. Invincible players count as targets.
            Player p = GetClosestPlayer( false, true, ( stuck ? .5f : 1 ) * 300 );
            Vector2 target = p == null ? Vector2.Zero : p.Location;

            if( target != Vector2.Zero )
            {
                nodeTarget = null;
                this.Acceleration = Vector2.Normalize( target - Location ) * 1000;
                
                // Clears the patrol node, updates, then checks how far the golem moved. A squared
                // distance under 0.05 (about 0.22 units) marks it as stuck, so the next frame uses
                // the smaller radius and it may drop a player it cannot reach.
                base.Update( gt );

                Vector2 dif = Location - oldPt;
                if( dif.LengthSquared() < 0.05 )
                    stuck = true;
                else stuck = false;

                return;
            }

            // The first patrol frame only picks the nearest node in graph 0. A node is treated as
            // reached within 14 units (14² = 196), and then changeDirection picks the next one.
            if( nodeTarget == null )
                // grab the closest path node
                nodeTarget = Paths.GetClosestPathNode( 0, Location );

            // proceed to the closest path node neighbor
            else if( ( nodeTarget.Location - Location ).LengthSquared() < 196 )
                changeDirection();

            // grab a vector pointing at the target
            Vector2 patrol = Vector2.Normalize( nodeTarget.Location - Location );

            // head to the next node waypoint
            Acceleration = patrol * 500;

            base.Update( gt );
        }

        private void changeDirection()
        {
            // Neighbours are scanned in order, and for each neighbour the players in order. The
            // first neighbour whose Id equals any player's NearestPathNode wins, including dead
            // players' nodes. Otherwise a random neighbour is taken.
            if( nodeTarget == null )
                return;

            PathNode nextNode = null;

            // attempt to find a neighbor connected to a player
            for( int i = 0; i < nodeTarget.Neighbors.Count && nextNode == null; i++ )
                for( int p = 0; p < GS.Players.Length && nextNode == null; p++ )
                    if( nodeTarget.Neighbors[i].Id == GS.Players[p].NearestPathNode )
                        nextNode = nodeTarget.Neighbors[i];

            // if no neighbors connected to a player, get a random neighbor
            if( nextNode == null || nextNode == nodeTarget )
                nextNode = nodeTarget.Neighbors[Utils.Random.Next( nodeTarget.Neighbors.Count )]; 

            nodeTarget = nextNode;
        }
	}

	internal class Bird : Enemy
	{
        /// <summary>
        /// Current waypoint in path graph 1; set to null while diving straight at a close player.
        /// </summary>
        private PathNode gotoNode;
        private float accel;
        

        private Player chaseTarget;
        /// <summary>
        /// Starts true, but actionTime starts at zero, so the first Update flips it to false and a
        /// new bird begins by wandering.
        /// </summary>
        protected bool isChasing = true;
        private TimeSpan actionTime = TimeSpan.Zero;

		public Bird( GameplayScreen gs, Vector2 location )
			: base( 2, gs, "Bird", location, 26, Vector2.One * 35 )
		{
			RenderScale = .6f;
			MaxSpeed = 170;
            LevelWallsIndex = 1;
            Health = gs != null && gs.IsHardMode ? 7.5f : 2.2f;
		}

		public override void Update( GameTime gt )
		{
            // EVERY ONCE IN AWHILE
            if( ( actionTime -= gt.ElapsedGameTime ) <= TimeSpan.Zero )
            {
                // Each time the timer expires the mode toggles. Chasing lasts 3 + RandomFloat()
                // seconds and wandering lasts 4 + 4 × RandomFloat() seconds. Each toggle also
                // resets the waypoint to the nearest graph-1 node and draws a new acceleration
                // between 630 and 800.
                isChasing = !isChasing;

                float min = isChasing ? ( 3 ) : 4;
                float rng = isChasing ? 1 : ( 4 );

                actionTime = TimeSpan.FromSeconds( min + Utils.RandomFloat() * rng );

                gotoNode = Paths.GetClosestPathNode( 1, Location );
                accel = MathHelper.Lerp( 630, 800, Utils.RandomFloat() );
            }

			// updateChase may clear gotoNode and aim straight at a player within 420 units. When
			// it does, the waypoint steering below is skipped.
			if( isChasing )  // when chasing, the acceleration is toward chaseTarget
				updateChase();
            
            // if not chasing, the bird will head towards its waypoints and bounce off walls.
            if( gotoNode != null )
				Acceleration = Vector2.Normalize( gotoNode.Location - Location ) * accel;

			// A waypoint counts as reached within 15 units.
			if( gotoNode != null )
				if( ( gotoNode.Location - Location ).LengthSquared() < 15 * 15 ) // pathfind waypoint is close, advance it
					onReachedNode();

			base.Update( gt );
		}

		private void updateChase()
		{
			chaseTarget = this.GetClosestPlayer( false, true, 0 );

			if( chaseTarget == null )
			{
				isChasing = false;
				return;
			}

			// if the player is close to the Bird, the Bird will chase right towards the player
			if( ( chaseTarget.Location - Location ).LengthSquared() <= 420 * 420 )
			{
				gotoNode = null;
				Acceleration = 600 * Vector2.Normalize( chaseTarget.Location - Location );
			}
		}

		private void onReachedNode()
		{
			// While chasing, chaseTarget is non-null here, because updateChase clears isChasing
			// when it finds no player. The next hop comes from PathData toward the graph-1 node
			// indexed by the player's NearestPathNode.
			if( !isChasing )
				// change to random node
				gotoNode = gotoNode.Neighbors[Utils.Random.Next( gotoNode.Neighbors.Count )];
			else
				gotoNode = gotoNode.PathData[Paths.Nodes[1][chaseTarget.NearestPathNode]];
		}
	}

	internal class Behemoth : Enemy
	{
        /// <summary>
        /// Index into GS.Players of the player being hunted; updateTarget moves it to the player
        /// with the lowest health.
        /// </summary>
        private int targetPlayer = 0;

		private PathNode trg;
		private PathNode finalTrg;

		public Behemoth( GameplayScreen gs, Vector2 location )
			: base( 3, gs, "Behemoth", location, 43, new Vector2( 56, 52 ) )
        {
            MaxSpeed = 200;
            Health = gs != null && gs.IsHardMode ? 15f : 3.7f;
            RenderScale = .7f;
        }


        public override void Update( GameTime gt )
        {
            updateTarget();

            Vector2 target;
            // Goes straight for the target player only when that player is alive and within 350
            // units; otherwise it follows the path waypoint trg.
            if( ( GS.Players[targetPlayer].Location - Location ).LengthSquared() < 350 * 350 && !GS.Players[targetPlayer].IsDead )
                // seeks the player with the lowest health
                target = GS.Players[targetPlayer].Location;

            else
                // if no player is within 350 units of the behemoth, it will wander about the map
                target = trg.Location;

            // Acceleration of 480 toward whichever target was chosen.
            Acceleration = 480 * Vector2.Normalize( target - Location );

            // the behemoth bounces off walls
            base.Update( gt );

            // display the behemoth as if it's slightly off the ground
            ASprite.Location -= Vector2.UnitY * 10;
        }

        private void updateTarget()
        {
            // update target player
            for( int i = 0; i < GS.Players.Length; i++ )
                if( GS.Players[targetPlayer].Health > GS.Players[i].Health )
                    targetPlayer = i;

            // update target location in map graph
            finalTrg = Paths.Nodes[0][GS.Players[targetPlayer].NearestPathNode];

            // The first call only picks the nearest node and returns, so trg is set before Update
            // reads trg.Location.
            if( trg == null )
            {
                trg = Paths.GetClosestPathNode( 0, Location );
                return;
            }

            // Within 45 units of the waypoint it moves on. At the final node it moves to a random
            // neighbour; otherwise it takes the next hop toward finalTrg.
            if( ( trg.Location - Location ).LengthSquared() < 45 * 45 )
                trg = trg == finalTrg
                        ? trg.Neighbors[Utils.Random.Next( trg.Neighbors.Count )]
                        : trg.PathData[finalTrg];
        }
	}

	internal class Flyer : Enemy
	{
        // tries to fly around north/south like the Birds,
        // but cannot fly right over top of walls

		private PathNode gotoNode;
        
        // which player this flyer chases
        private readonly int ChasePlayerIx;
        /// <summary>
        /// Shared by all Flyers and only ever incremented, so successive Flyers are spread over the
        /// players in turn. With two players the indices go 0, 1, 0, 1.
        /// </summary>
        private static int ChasePlayerInc = 0;

		public Flyer( GameplayScreen gs, Vector2 location )
			: base( 4, gs, "FlyingDead", location, 24, Vector2.One * 36 )
        {
            RenderScale = .8f;
            MaxSpeed = 220;
            LevelWallsIndex = 1;
            Health = gs != null && gs.IsHardMode ? 10 : 2.6f;

            // With a null gs the index stays 0.
            if( gs != null )
                ChasePlayerIx = ChasePlayerInc++ % gs.Players.Length;
        }

        public override void Update( GameTime gt )
        {
            Player p = GS.Players[ChasePlayerIx];
            // Falls back to the nearest living player when the assigned one is dead; with none,
            // the flyer stops accelerating.
            if( p.IsDead )
                p = this.GetClosestPlayer( false, true, 0 );

            if( p == null )
                Acceleration = Vector2.Zero;
            else
            {
                Vector2 toPlayer = p.Location - Location;
                // Within 360 units it dives straight at the player at 600 and drops its waypoint.
                if( toPlayer.LengthSquared() <= 360 * 360 )
                {
                    gotoNode = null;
                    Acceleration = 600 * Vector2.Normalize( p.Location - Location );
                }
                else
                {
                    // On the frame it picks a first node or advances a reached one (within 15
                    // units), Acceleration is not touched, so the previous value carries over for
                    // that frame.
                    if( gotoNode == null )
                        gotoNode = Paths.GetClosestPathNode( 1, Location );

                    else if( ( gotoNode.Location - Location ).LengthSquared() < 15 * 15 )
                        gotoNode = gotoNode.PathData[Paths.Nodes[1][p.NearestPathNode]];

                    else
                        Acceleration = Vector2.Normalize( gotoNode.Location - Location ) * 600;
                }
            }

            base.Update( gt );
        }
	}

	internal class Greenie : Enemy
	{
		private PathNode coinNode;
        private PathNode nextNode;
		private Coin coin;
        
		private bool isChaseMode = false;
		private bool atCoin = false;
        
		public Greenie( GameplayScreen gs, Vector2 loc )
			: base( 5, gs, "Green", loc, 40, new Vector2( 39, 45 ) )
        {
            MaxSpeed = 210;
            RenderScale = .68f;
            Health = gs != null && gs.IsHardMode ? 6f : 1.75f;
        }

        public override void Update( GameTime gt )
        {
            // Retargets when it has no coin or its coin is no longer active. It then recomputes
            // the coin's graph-0 node and clears atCoin.
            if( coin == null || !coin.Active )
            {
                coin = GS.Coins.GetCoinNearestTo( Location );
                // Returning here skips the base Update, so physics, animation and damage timers do
                // not advance on frames with no coin.
                if( coin == null ) return; // nonsafe, but no big deal.

                coinNode = Paths.GetClosestPathNode( 0, coin.Location );
                atCoin = false;
            }

            // True when the current waypoint is the coin's node, which is the last leg of the
            // trip.
            bool samePathNode = coinNode == nextNode;

            if( atCoin )
            {
                // A greenie more than 1000 units from its coin's node no longer counts as parked
                // there.
                Vector2 pt2c = coinNode.Location - Location;
                if( pt2c.LengthSquared() > ( 1000.0 * 1000.0 ) )
                    atCoin = false;
            }

            // Chase mode is entered only while parked at the coin, with a living player within
            // 1000 × 2 / 3, which is 666 in integer arithmetic.
            if( !isChaseMode && samePathNode && atCoin )
            {
                Player p = this.GetClosestPlayer( false, true, 1000 * 2 / 3 );
                isChaseMode = p != null
                        && ( coinNode.Location - Location ).LengthSquared() < ( 1000.0*1000.0 );
            }
            else if( isChaseMode )
            {
                // Chasing continues while a player is within 666 and the greenie is within 1000 of
                // the coin node. Leaving chase clears nextNode, so the nearest node is picked
                // again on a later frame.
                Player p = this.GetClosestPlayer( false, true, 1000 * 2 / 3 );
                isChaseMode = p != null
                        && ( coinNode.Location - Location ).LengthSquared() <= ( 1000.0 * 1000.0 );
                if( !isChaseMode )
                    nextNode = null;

                if( p != null )
                    Acceleration = 1000 * 2 / 3 * Vector2.Normalize( p.Location - Location );
            }
            else if( nextNode == null )
                nextNode = Paths.GetClosestPathNode( 0, Location );

            if( !isChaseMode && nextNode != null )
            {
                float dsq;
                // Parked at the coin, it steers in a square. TotalGameTime.Seconds % 4 gives 0, 1,
                // 2, 3, which map to left (-1,0), up (0,-1), right (1,0) and down (0,1), one
                // second each, at 666.
                if( atCoin || ( ( dsq = ( nextNode.Location - Location ).LengthSquared() ) < 30 /*unit radius*/ * 30 && samePathNode ) )
                {
                    // spin around?
                    atCoin = true;
                    int i = gt.TotalGameTime.Seconds % 4;
                    Vector2 dir = new Vector2( i % 2 == 0 ? i - 1 : 0, i % 2 == 1 ? i - 2 : 0 );
                    Acceleration = dir * ( 1000 * 2 / 3 );
                }
                else
                {
                    // Within 30 units of a waypoint that is not the coin's node, it advances one
                    // hop toward coinNode, then steers at 666.
                    if( dsq < 30 * 30 )
                        nextNode = nextNode.PathData[coinNode];
                    Acceleration = Vector2.Normalize( nextNode.Location - Location ) * ( 1000 * 2 / 3 );
                }
            }

            base.Update( gt );
        }
	}

	/// <summary>
	/// Patrols a loop of three nodes from graph 0 and breaks off to chase the nearest living player
	/// within 450.
	/// </summary>
	internal class StevePurple : Enemy
	{
        private PathNode nextNode;
        private int pathIx;
        private bool isChasing;

        /// <summary>
        /// Start node plus two distant nodes, patrolled in index order; pathIx is the loop node
        /// currently being headed for.
        /// </summary>
        private PathNode[] loopNodes = new PathNode[3];

        private int loopBuildTries = 3; // bails after 3 tries

        public StevePurple( GameplayScreen gs, Vector2 location )
            : base( 6, gs, "Purple", location, 36, new Vector2( 41, 55 ) )
        {
            MaxSpeed = 110;
            Health = gs != null && gs.IsHardMode ? 18.5f : 4.25f;
        }

        public override void Update( GameTime gt )
        {
            // Builds the loop on the first Update. The ref arguments are the array elements
            // themselves, so buildPathLoop writes straight into loopNodes.
            if( loopNodes[0] == null )
            {
                buildPathLoop( ref loopNodes[0], ref loopNodes[1], ref loopNodes[2] );
                nextNode = loopNodes[0];
            }

            Vector2 dir = nextNode.Location - Location;

            // Starts from a large sentinel vector and keeps the offset to the nearest living
            // player.
            Vector2 p2e = new Vector2( 100000, 100000 );
            foreach( Player p in GS.Players )
            {
                if( p.IsDead ) continue;
                if( ( p.Location - Location ).LengthSquared() < p2e.LengthSquared() )
                    p2e = p.Location - Location;
            }

            // Within 450 units it chases directly at 700.
            if( p2e.LengthSquared() < 450 * 450 )
            {
                // faster and chases the player
                isChasing = true;
                p2e.Normalize();
                Acceleration = p2e * 700;
            }
            else if( isChasing )
            {
                isChasing = false;

                p2e = new Vector2( 100000, 100000 );
                // update the pathIx
                for( int i = 0; i < 3; i++ )
                    if( ( loopNodes[i].Location - Location ).LengthSquared() < p2e.LengthSquared() )
                    {
                        p2e = loopNodes[i].Location - Location;
                        pathIx = i;
                    }

                // grab the closest path node so this guy can start moving along the path again
                nextNode = Paths.GetClosestPathNode( 0, Location );
            }
            else
            {
                # region PathMovement
                // Within 50 units the node counts as reached; on that frame no new acceleration is
                // set.
                if( dir.LengthSquared() < 50 * 50 )
                {
                    // reached the node
                    onReachedNode();
                }
                else
                {
                    // HEAD TOWARD THE NEXT PATHNODE
                    dir.Normalize();
                    Acceleration = dir * 700;
                }
                # endregion
            }

            base.Update( gt );
        }

        private void onReachedNode()
        {
            // we've made it to a specific pathnode, head to the next one.
            if( loopNodes.Contains( nextNode ) )
                pathIx = ( pathIx + 1 ) % 3;

            nextNode = nextNode.PathData[loopNodes[pathIx]];
        }

        private void buildPathLoop( ref PathNode close, ref PathNode n1, ref PathNode n2 )
        {
            // Once the tries run out this returns without assigning, leaving loopNodes as it was;
            // on the first call loopNodes[0] stays null.
            if( loopBuildTries-- <= 0 )
                return;

            Pathfinder paths = GS.Level.Paths;

            int cnt = paths.Nodes[0].Length;

            // The loop starts from the node nearest the enemy.
            PathNode closest = paths.GetClosestPathNode( 0, this.Location );

            PathNode rndNode1 = null, rndNode2 = null;

            float minDist = 0; int tries = 100;
            // Draws random nodes until one is at least 2000 Manhattan units from the start node.
            // After about 100 draws it gives up and keeps the last draw.
            while( minDist < 2000 )
            {
                // grab a pathnode far away from where i'm starting
                rndNode1 = paths.Nodes[0][Utils.Random.Next( cnt )];
                minDist = Math.Abs( rndNode1.Location.X - closest.Location.X )
                            + Math.Abs( rndNode1.Location.Y - closest.Location.Y );

                // bail
                if( tries-- <= 0 ) break;
            }

            tries = 100; minDist = 0;
            // The second node must be at least 1000 Manhattan units from both the start node and
            // the first random node, again with about 100 draws.
            while( minDist < 1000 )
            {
                // grab another one that's far away from where i'm starting too
                rndNode2 = paths.Nodes[0][Utils.Random.Next( cnt )];

                float d12 = Math.Abs( rndNode2.Location.X - rndNode1.Location.X )
                            + Math.Abs( rndNode2.Location.Y - rndNode1.Location.Y );
                float dp2 = Math.Abs( rndNode2.Location.X - closest.Location.X )
                            + Math.Abs( rndNode2.Location.Y - closest.Location.Y );

                // maximize dist to square and closest, while also limiting minDist
                minDist = Math.Min( d12, dp2 );

                if( tries-- <= 0 ) break;
            }

            // ensure they're not connected by cycling all the nodes
            PathNode[] n = new PathNode[] { closest, rndNode1, rndNode2 };
            bool validLoop = true;
            // For each leg of the loop (start→1, 1→2, 2→start), follows the PathData next hops
            // toward the goal. If the walk passes the third loop node, the loop is invalid,
            // because that leg would visit it early.
            for( int i = 0; i < 3 && validLoop; i++ )
            {
                PathNode first = n[i], goal = n[( i + 1 ) % 3], other = n[( i + 2 ) % 3],
                    traverse = first;
                while( traverse != goal && validLoop )
                    if( ( traverse = traverse.PathData[goal] ) == other )
                        validLoop = false;
            }

            // The nodes are written even when the loop is invalid. The retry below overwrites
            // them, and with three tries, if all three are invalid the third attempt's nodes stay
            // in place.
            close = closest;
            n1 = rndNode1;
            n2 = rndNode2;

            if( !validLoop )
            {
                buildPathLoop( ref close, ref n1, ref n2 );
            }
        }
	}
}
