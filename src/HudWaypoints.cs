/*
 * Draws two HUD markers on a UI Toolkit layer: one for the active beacon of a BeaconNavigator
 * chain, one for the next NPC not yet talked to. Each Tick projects both targets through the main
 * camera and pulls off-screen ones onto the edge of an inset rectangle. It then pushes the two
 * apart if they overlap and writes fade, position, arrow, distance text and pulse to their
 * elements. The NPC marker advances as dialogue events arrive, and Dispose undoes the static event
 * subscription and the elements added in the constructor.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class HudWaypoints
{
    /// <summary>
    /// Insets in layout pixels from each edge of the layer; Tick adds the safe area to each one to
    /// get the inner rectangle that markers are kept inside.
    /// </summary>
    private const float LeftMargin = 480f, RightMargin = 350f, TopMargin = 260f, BottomMargin = 284f;
    /// <summary>
    /// WorldLift is in world units above the target, ArrowOffset is in pixels along the direction,
    /// and the two separation values are the minimum gaps on x and y below which markers count as
    /// overlapping.
    /// </summary>
    private const float WorldLift = 3.5f, ArrowOffset = 71f, SeparationAcross = 160f, SeparationDown = 178f;

    private readonly VisualElement _layer;
    private readonly Marker _checkpoint;
    private readonly Marker _npc;
    private readonly BeaconNavigator _navigator;
    private readonly List<NpcSpeechBubble> _npcs = new List<NpcSpeechBubble>();
    /// <summary>
    /// Index into the height-sorted _npcs of the NPC being pointed at; once it reaches Count no NPC
    /// is targeted and that marker fades out.
    /// </summary>
    private int _npcIndex;

    private class Marker
    {
        public VisualElement Root;
        public VisualElement Body;
        public WaypointRing Ring;
        public VisualElement Arrow;
        public Label Distance;
        /// <summary>
        /// Current opacity from 0 to 1, eased each frame in Apply.
        /// </summary>
        public float Alpha;
        /// <summary>
        /// Sine phase in radians, grown every visible frame and never wrapped.
        /// </summary>
        public float Pulse;
        /// <summary>
        /// Starts at -1, which no rounded distance can equal, so the first visible frame always
        /// writes the label.
        /// </summary>
        public int ShownMetres = -1;
        /// <summary>
        /// Starts at -1 so the first visible frame always sets the arrow's display; after that 0
        /// means hidden and 1 means shown.
        /// </summary>
        public int ShownArrow = -1;
    }

    /// <summary>
    /// Direction is only filled when the target is off screen; Visible is false when there is no
    /// target.
    /// </summary>
    private struct Placement
    {
        public bool Visible, OnScreen;
        public Vector2 Position, Direction;
        public int Metres;
    }

    public HudWaypoints(VisualElement layer)
    {
        _layer = layer;
        _checkpoint = Build("hud-waypoint--checkpoint");
        _npc = Build("hud-waypoint--npc");

        // Looked up once; with no navigator the checkpoint marker never appears.
        _navigator = Object.FindAnyObjectByType<BeaconNavigator>();
        // Only NPCs active at construction are tracked.
        foreach (NpcSpeechBubble npc in Object.FindObjectsByType<NpcSpeechBubble>(FindObjectsInactive.Exclude))
            _npcs.Add(npc);

        // Ascent order: the NPCs are met from the lowest up.
        _npcs.Sort((a, b) => a.transform.position.y.CompareTo(b.transform.position.y));

        // Each NPC met moves the marker on to the next one up.
        NpcSpeechBubble.OnDialogueShown += HandleDialogueShown;
    }

    public void Dispose()
    {
        NpcSpeechBubble.OnDialogueShown -= HandleDialogueShown;
        // Removed only if still attached to a panel.
        if (_checkpoint.Root.panel != null) _checkpoint.Root.RemoveFromHierarchy();
        if (_npc.Root.panel != null) _npc.Root.RemoveFromHierarchy();
    }

    public void Tick()
    {
        Camera camera = Camera.main;
        Vector2 size = _layer.layout.size;

        // The safe area is added to the margins so the markers stay clear of notches and system bars.
        UITKSafeArea.Edges safe = UITKSafeArea.Measure(_layer);
        float left = LeftMargin + safe.Left;
        float right = RightMargin + safe.Right;
        float top = TopMargin + safe.Top;
        float bottom = BottomMargin + safe.Bottom;

        // Before the first layout pass the size is NaN. With no safe insets the layer needs more
        // than 831 by 545 pixels. Returning here skips Apply, so fades pause too.
        if (camera == null || float.IsNaN(size.x) || size.x < left + right + 1f || size.y < top + bottom + 1f) return;

        Transform checkpointFoot = null;
        if (_navigator != null && _navigator.chain != null && _navigator.chain.Length > 0 && !_navigator.Completed)
        {
            // A negative ActiveIndex means the first beacon and one past the end means the last.
            int active = Mathf.Clamp(_navigator.ActiveIndex < 0 ? 0 : _navigator.ActiveIndex, 0, _navigator.chain.Length - 1);
            if (_navigator.chain[active] != null) checkpointFoot = _navigator.chain[active].transform;
        }
        // A destroyed NPC at the current index gives no target, which hides the marker.
        Transform npcFoot = _npcIndex < _npcs.Count && _npcs[_npcIndex] != null ? _npcs[_npcIndex].transform : null;

        Rect inside = new Rect(left, top, size.x - left - right, size.y - top - bottom);
        Placement a = Locate(checkpointFoot, camera, size, inside);
        Placement b = Locate(npcFoot, camera, size, inside);
        // Both placements are settled before either marker is drawn, so separation sees their
        // final edge positions.
        Separate(ref a, ref b, inside);

        Apply(_checkpoint, a);
        Apply(_npc, b);
    }

    private void HandleDialogueShown(NpcSpeechBubble bubble)
    {
        int index = _npcs.IndexOf(bubble);
        // The index only moves forward. An unknown bubble (-1) or one below the current index
        // changes nothing, and meeting a higher NPC skips those between: index 1 with bubble 3
        // gives 4.
        if (index >= 0 && index >= _npcIndex) _npcIndex = index + 1;
    }

    // Where a target is drawn. Off screen it is pulled in along the line from the centre to the edge of the
    // inner rectangle, and the direction is kept so the arrow can point the way to go.
    private static Placement Locate(Transform target, Camera camera, Vector2 size, Rect inside)
    {
        Placement p = new Placement { Visible = target != null };
        if (target == null) return p;

        Vector3 point = target.position + Vector3.up * WorldLift;
        Vector3 viewport = camera.WorldToViewportPoint(point);
        bool behind = viewport.z < 0f;

        // Viewport y grows upward and layout y downward. Viewport (0.25, 0.75) on 1920x1080 gives
        // (480, 270).
        Vector2 at = new Vector2(viewport.x * size.x, (1f - viewport.y) * size.y);
        // Points behind the camera project mirrored, so the point is reflected through the layer
        // centre: (480, 270) becomes (1440, 810).
        if (behind) at = size - at;

        p.OnScreen = !behind && inside.Contains(at);
        if (!p.OnScreen)
        {
            Vector2 centre = inside.center;
            Vector2 d = at - centre;
            // A point at the centre has no direction, so it points straight up, which is negative
            // y in layout space.
            if (d.sqrMagnitude < 1f) d = new Vector2(0f, -1f);
            d.Normalize();

            float sx = d.x != 0f ? Mathf.Abs((inside.width * 0.5f) / d.x) : float.MaxValue;
            float sy = d.y != 0f ? Mathf.Abs((inside.height * 0.5f) / d.y) : float.MaxValue;
            // The unit direction is scaled to whichever half-extent it hits first. With the
            // 1090x536 inner rectangle and d (0.6, 0.8), sx is 908 and sy is 335, so the marker
            // lands on the bottom edge 201 pixels right of centre.
            at = centre + d * Mathf.Min(sx, sy);
            p.Direction = d;
        }

        p.Position = at;
        // Measured from the camera to the target itself, not the lifted point.
        p.Metres = Mathf.RoundToInt(Vector3.Distance(camera.transform.position, target.position));
        return p;
    }

    // Two markers that would overlap are moved apart.
    private static void Separate(ref Placement first, ref Placement second, Rect inside)
    {
        if (!first.Visible || !second.Visible) return;

        Vector2 gap = second.Position - first.Position;
        // Markers are only pushed apart when they are close on both axes at once.
        if (Mathf.Abs(gap.x) >= SeparationAcross || Mathf.Abs(gap.y) >= SeparationDown) return;

        // Clamped to a side edge they share x, so they are spread along y instead.
        bool onSideEdge = !first.OnScreen && (Mathf.Abs(first.Position.x - inside.xMin) < 0.5f
                                                     || Mathf.Abs(first.Position.x - inside.xMax) < 0.5f);
        // The side-edge test looks only at the first marker, within half a pixel.
        if (onSideEdge) Spread(ref first.Position.y, ref second.Position.y, SeparationDown, inside.yMin, inside.yMax);
        else Spread(ref first.Position.x, ref second.Position.x, SeparationAcross, inside.xMin, inside.xMax);
    }

    /// <summary>
    /// Keeps the pair's midpoint and order and sets them exactly apart. First 500 and second 520
    /// with 160 apart and range 480 to 1570: the midpoint 510 is clamped to 560, giving 480 and
    /// 640. If the range is not wider than apart, the midpoint is left unclamped.
    /// </summary>
    private static void Spread(ref float first, ref float second, float apart, float min, float max)
    {
        // Equal values put second after first.
        float side = second >= first ? 1f : -1f;
        float half = apart * 0.5f;
        float centre = (first + second) * 0.5f;
        if (max - min > apart) centre = Mathf.Clamp(centre, min + half, max - half);
        first = centre - side * half;
        second = centre + side * half;
    }

    private static void Apply(Marker marker, Placement placement)
    {
        // Fades at 4 per second, a quarter second end to end. A hidden marker keeps fading at its
        // last position because of the return below.
        marker.Alpha = Mathf.MoveTowards(marker.Alpha, placement.Visible ? 1f : 0f, Time.deltaTime * 4f);
        marker.Root.style.opacity = marker.Alpha;
        if (!placement.Visible) return;

        // Off screen the arrow turns and moves out to point the way.
        if (!placement.OnScreen)
        {
            Vector2 d = placement.Direction;
            // Angle of the direction in layout space, where y grows downward.
            marker.Arrow.style.rotate = new StyleRotate(new Rotate(Angle.Degrees(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg)));
            marker.Arrow.style.translate = new StyleTranslate(new Translate(d.x * ArrowOffset, d.y * ArrowOffset));
        }

        int arrow = placement.OnScreen ? 0 : 1;
        if (marker.ShownArrow != arrow)
        {
            marker.ShownArrow = arrow;
            marker.Arrow.style.display = placement.OnScreen ? DisplayStyle.None : DisplayStyle.Flex;
        }

        marker.Root.style.translate = new StyleTranslate(new Translate(placement.Position.x, placement.Position.y));
        if (marker.ShownMetres != placement.Metres)
        {
            marker.ShownMetres = placement.Metres;
            // Distances of 1000 and up show in kilometres with one decimal: 1530 shows as 1.5 km,
            // and 999 shows as 999 m.
            marker.Distance.text = placement.Metres >= 1000 ? (placement.Metres / 1000f).ToString("0.0") + " km" : placement.Metres + " m";
        }

        // The pulse is stronger while the marker is off screen.
        marker.Pulse += Time.deltaTime * 2.4f;
        // Scale swings 4 percent on screen and 9 percent off, with a period of about 2.6 seconds
        // at 2.4 radians per second.
        float beat = 1f + Mathf.Sin(marker.Pulse) * (placement.OnScreen ? 0.04f : 0.09f);
        marker.Body.style.scale = new StyleScale(new Scale(new Vector2(beat, beat)));
        marker.Ring.Spin(Time.deltaTime);
    }

    private Marker Build(string variant)
    {
        Marker marker = new Marker
        {
            Root = new VisualElement(),
            Body = new VisualElement(),
            Ring = new WaypointRing(),
            Arrow = new VisualElement(),
            Distance = new Label()
        };
        // The disc and icon are styled only by class, so no handle to them is kept.
        VisualElement disc = new VisualElement();
        VisualElement icon = new VisualElement();

        marker.Root.AddToClassList("hud-waypoint");
        // The variant class gives the checkpoint and NPC markers their separate look.
        marker.Root.AddToClassList(variant);
        marker.Arrow.AddToClassList("hud-waypoint__arrow");
        marker.Body.AddToClassList("hud-waypoint__body");
        disc.AddToClassList("hud-waypoint__disc");
        marker.Ring.AddToClassList("hud-waypoint__ring");
        icon.AddToClassList("hud-waypoint__icon");
        marker.Distance.AddToClassList("hud-waypoint__distance");

        marker.Body.Add(disc);
        marker.Body.Add(marker.Ring);
        marker.Body.Add(icon);
        marker.Root.Add(marker.Arrow);
        marker.Root.Add(marker.Body);
        // Children draw in order, so the distance label sits over the body, which sits over the
        // arrow.
        marker.Root.Add(marker.Distance);

        // The marker lies over the field and must not catch pointer or focus.
        VisualElement[] passthrough = { marker.Root, marker.Arrow, marker.Body, disc, marker.Ring, icon, marker.Distance };
        for (int i = 0; i < passthrough.Length; i++)
        {
            passthrough[i].pickingMode = PickingMode.Ignore;
            passthrough[i].focusable = false;
        }

        // Starts transparent so the marker fades in on its first visible frame.
        marker.Root.style.opacity = 0f;
        _layer.Add(marker.Root);
        return marker;
    }
}
