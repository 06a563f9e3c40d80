/*
 * 2D camera that maps a rectangle of world space onto a viewport and draws registered objects in
 * five layers. CameraRenderInfo holds the world offset, the visible world size and the
 * pixels-per-world-unit scale. It is passed to each drawable so that it can turn world positions
 * into screen positions. Camera changes that state through Bounds, ResizeWorldBounds and
 * UpdateLocation, easing toward TargetLocation. Draw renders layer 0 first and layer 4 last, and
 * skips objects whose visible bounds miss the world rectangle.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using ScreenMgmt;

namespace TDEngine {
  public class CameraRenderInfo {
    /// <summary>
    /// Screen pixels per world unit on each axis.
    /// </summary>
    public Vector2 AspectRatio { get; private set; }
    public Vector2 WorldViewSize { get; private set; }
    public Vector2 DrawOffset { get { return -WorldOffset; } }

    public readonly SpriteBatch SpriteBatch;
    public Vector2 WorldOffset;
    public Vector2 WorldLocation { get { return WorldOffset + WorldViewSize / 2f; } }
    public Rectangle WorldBounds { get { return new Rectangle((int)WorldOffset.X, (int)WorldOffset.Y, (int)WorldViewSize.X, (int)WorldViewSize.Y); } }

    public CameraRenderInfo(Vector2 aspectRatio, Vector2 worldOffset, Vector2 worldViewSize, SpriteBatch spBatch) {
      AspectRatio = aspectRatio; WorldOffset = worldOffset; WorldViewSize = worldViewSize;
      SpriteBatch = spBatch;
    }

    public void ChangeVisibleArea(Vector2 size, Vector2 aspectRatio) {
      AspectRatio = aspectRatio; WorldViewSize = size;
    }

    /// <summary>
    /// Shifts by the negated offset, then scales: with offset (100, 50) and scale (2, 2), world
    /// point (110, 60) lands at (20, 20). Sizes are only scaled.
    /// </summary>
    public Rectangle TransformWorldRect(Rectangle rectangle) { return new Rectangle((int)((rectangle.X + DrawOffset.X) * AspectRatio.X), (int)((rectangle.Y + DrawOffset.Y) * AspectRatio.Y), (int)(rectangle.Width * AspectRatio.X), (int)(rectangle.Height * AspectRatio.Y)); }

    public Vector2 TransformWorldLocation(Vector2 location) { return (location + DrawOffset) * AspectRatio; }

    /// <summary>
    /// Points on the edges count as visible.
    /// </summary>
    public bool IsOnCamera(Vector2 location) { return location.X >= WorldOffset.X && location.Y >= WorldOffset.Y && location.X <= WorldOffset.X + WorldViewSize.X && location.Y <= WorldOffset.Y + WorldViewSize.Y; }
  }

  /// <summary>
  /// Supports WorldSpace Coordinates by Screenspace <see cref="View"/> onto Worldspace <see cref="Bounds"/>.
  /// Call <see cref="ResizeWorldBounds(Vector2)"/> to change the visible world size. Assign <see cref="Bounds"/> to change the visible world area.
  /// Assign <see cref="TargetLocation"/> to track an object moving the <see cref="Location"/>.
  /// 
  /// Call <see cref="Add(ICameraDrawable)"/> or <see cref="Remove(ICameraDrawable)"/> to add or remove an entity to be rendered by the camera. Call <see cref="Draw(GameTime)"/> to draw them.
  /// </summary>
  public class Camera {
    public readonly Game Game;
    public readonly SpriteBatch SpriteBatch;
    public readonly CameraRenderInfo CamInfo;
    public Viewport View; public Vector2 TargetLocation;
    private const int DrawLayerCount = 5;
    private static readonly List<ICameraDrawable>[] TempDrawables = new List<ICameraDrawable>[DrawLayerCount - 1];
    public float CamTrackSpeed = 10f;
    /// <summary>
    /// Records each drawable's layer, so that Remove and a repeated Add find the right list.
    /// </summary>
    private readonly Dictionary<ICameraDrawable, uint> Drawables = new Dictionary<ICameraDrawable, uint>();
    private readonly List<ICameraDrawable>[] Layers = new List<ICameraDrawable>[DrawLayerCount];

    static Camera() {
      if (TempDrawables[0] == null) for (int i = 1; i < DrawLayerCount; i++) TempDrawables[i - 1] = new List<ICameraDrawable>(0);
    }
    public Camera(Game g, Viewport drawBounds) {
      Game = g; View = drawBounds;
      Vector2 viewSize = new Vector2(View.Width, View.Height);
      SpriteBatch = new SpriteBatch(g.GraphicsDevice);
      // Starts at scale 1 on both axes, since the visible world size equals the viewport size.
      Vector2 scale = new Vector2(View.Width / viewSize.X, View.Height / viewSize.Y);
      CamInfo = new CameraRenderInfo(scale, Vector2.Zero, viewSize, SpriteBatch);
      // The target equals the current center, so the camera stays still until TargetLocation is
      // set.
      TargetLocation = Location;
      for (int i = 0; i < DrawLayerCount; i++) Layers[i] = new List<ICameraDrawable>(i == 0 ? 50 : 4);
    }
    /// <summary>
    /// Xy is the worldspace position of the views top-left corner, and wh is the world distance from that corner that the View will contain.
    /// </summary>
    public Rectangle Bounds {
      get { return CamInfo.WorldBounds; }
      set {
        CamInfo.WorldOffset = new Vector2(value.X, value.Y);
        Vector2 dist = new Vector2(value.Width, value.Height);
        // A 1280-pixel-wide viewport showing 640 world units gives a scale of 2, which zooms in.
        Vector2 newScale = new Vector2(View.Width / dist.X, View.Height / dist.Y);
        CamInfo.ChangeVisibleArea(dist, newScale);
      }
    }
    /// <summary>
    /// Location is the center of the view, and setting it moves the offset while keeping the size.
    /// </summary>
    public Vector2 Location { get { return CamInfo.WorldLocation; } private set { CamInfo.WorldOffset = value - CamInfo.WorldViewSize / 2f; } }
    /// <summary>
    /// Keeps the center and changes the size, truncating the corner and size to whole world units.
    /// </summary>
    public void ResizeWorldBounds(Vector2 newSize) { Bounds = new Rectangle((int)(Location.X - newSize.X / 2f), (int)(Location.Y - newSize.Y / 2f), (int)newSize.X, (int)newSize.Y); }
    public void Add(ICameraDrawable drawable) { Add(drawable, 0U); }
    public void Add(ICameraDrawable drawable, uint layerIndex) {
      if (layerIndex >= DrawLayerCount) throw new ArgumentException("Too high drawLayerIndex, max is " + (DrawLayerCount - 1) + ", given " + layerIndex);
      // Adding a drawable again moves it from the earlier layer's list to the new one.
      if (Drawables.ContainsKey(drawable)) Layers[Drawables[drawable]].Remove(drawable);
      Drawables[drawable] = layerIndex; Layers[layerIndex].Add(drawable);
    }
    /// <summary>
    /// The dictionary indexer throws KeyNotFoundException for a drawable that was never added.
    /// </summary>
    public void Remove(ICameraDrawable drawable) { Layers[Drawables[drawable]].Remove(drawable); Drawables.Remove(drawable); }
    public void UpdateLocation(GameTime gt) {
      Vector2 vecToGo = TargetLocation - Location;
      if (vecToGo == Vector2.Zero) return;
      // Moves a share of the remaining distance, so the camera slows near the target: speed 10,
      // 100 units left and 1/60 s give about 8.3 units.
      float leftToGo = vecToGo.Length(); float moveDist = (float)(CamTrackSpeed * leftToGo / 2f * gt.ElapsedGameTime.TotalSeconds);
      // Snaps to the target once CamTrackSpeed times the elapsed seconds reaches 2, since the step
      // would then overshoot.
      if (moveDist >= leftToGo) { Location = TargetLocation; return; }
      vecToGo.Normalize(); Location += vecToGo * moveDist;
    }

    public void Draw(GameTime gt) {
      // Switches to View for drawing and restores the previous viewport afterwards, so later
      // drawing is unaffected.
      Viewport prevPort = Game.GraphicsDevice.Viewport; Game.GraphicsDevice.Viewport = View;
      Rectangle wb = Bounds;
      // Deferred sorting draws in call order, so later layers cover earlier ones.
      SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullCounterClockwise);
      for (int i = 0; i < DrawLayerCount; i++) {
        foreach (ICameraDrawable d in Layers[i]) {
          // Culling tests against the integer world rectangle from Bounds.
          if (d.VisibleBounds.Intersects(wb)) d.Draw(gt, CamInfo);
        }
      }
      SpriteBatch.End();
      Game.GraphicsDevice.Viewport = prevPort;
    }
  }
}
