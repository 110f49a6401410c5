using System;
using System.Collections.Generic;
using UnityEngine;

namespace HudWorld
{
    // Everything drawn in the world that is not the plain on-screen list: the small text tags
    // over value items, teammates and vehicles, the truck, and the screen-edge pointers.
    // All of it is drawn with OnGUI during Repaint.
    internal static class Markers
    {
        // Each set of tags has its own switch and is only drawn while a run is live.
        public static bool CartsWanted(Settings s)
        {
            return s.Enabled.Value && s.CartLabelsWanted && Session.Live;
        }

        public static bool RidesWanted(Settings s)
        {
            return s.Enabled.Value && s.RideLabelsWanted && Session.Live;
        }

        private static bool MatesWanted(Settings s)
        {
            return s.Enabled.Value && Session.Live && s.MatesOn.Value && (s.MatesDead.Value || s.MatesAlive.Value);
        }

        private static bool TruckWanted(Settings s)
        {
            // A truck position of exactly Vector3.zero counts as unset, so no truck tag is drawn.
            if (!s.Enabled.Value || !Session.Live || !SemiFunc.RunIsLevel()
                || World.Truck == Vector3.zero || !s.TruckOn.Value)
            {
                return false;
            }

            int left = World.ExtractionsLeft;
            // Shown either always or, with the near-end switch, only once one extraction or none
            // is left. With two left and only the near-end switch on, the truck tag stays hidden.
            return s.TruckAlways.Value || (s.TruckNearEnd.Value && left <= 1);
        }

        public static void Draw(Settings s)
        {
            if (!s.Enabled.Value)
            {
                return;
            }

            // OnGUI runs once per event. Drawing only on Repaint keeps the measuring and stacking
            // to one pass per frame. A null event falls through and draws.
            var current = Event.current;
            if (current != null && current.type != EventType.Repaint)
            {
                return;
            }

            // The list is drawn first, so every world tag paints over it.
            PlainList.Draw(s);

            if (CartsWanted(s))
            {
                DrawCarts(s);
            }

            if (RidesWanted(s))
            {
                DrawRides(s);
            }

            if (TruckWanted(s))
            {
                DrawTruck();
            }

            if (MatesWanted(s))
            {
                DrawMates(s);
            }
        }

        // Cache so Repaint does not allocate per frame.
        private static readonly Dictionary<int, GUIStyle> Bright = new Dictionary<int, GUIStyle>();
        private static readonly Dictionary<int, GUIStyle> Shadow = new Dictionary<int, GUIStyle>();
        private static readonly Dictionary<ValueTuple<int, string>, Vector2> Sizes =
            new Dictionary<ValueTuple<int, string>, Vector2>();

        private static readonly GUIContent Words = new GUIContent();

        // Tags pinned to a screen edge, gathered across a frame and stacked so two of them do
        // not sit on top of each other.
        private sealed class EdgeTag
        {
            public int Meters;        // distance, for ordering the tags on an edge
            public float WantY;       // where the tag would like to be, centred on its target
            public float W;
            public float H;
            public string Plain;
            public string Rich;
            public GUIStyle Look;
            public GUIStyle Shade;
        }

        private static readonly List<EdgeTag> LeftEdge = new List<EdgeTag>();
        private static readonly List<EdgeTag> RightEdge = new List<EdgeTag>();

        // Near things are drawn larger and far things smaller: the size runs from 1.3 times the
        // setting up close down to 0.7 times it at 20 m and beyond.
        private static int ShrinkWithDistance(int max, float distance, int hardMax)
        {
            int maxS = Mathf.Clamp(max, 8, hardMax);
            // A negative distance counts as zero. For a setting of 20: 0 m gives 26, 10 m gives
            // 20, and 20 m or more gives 14. The result is then clamped to 8..hardMax.
            float t = Mathf.Clamp01(Mathf.Max(0f, distance) / 20f);
            return Mathf.Clamp(Mathf.RoundToInt(maxS * Mathf.Lerp(1.3f, 0.7f, t)), 8, hardMax);
        }

        // A point's position in the GUI space Repaint uses: top-left origin, pixels. A point
        // behind the viewer returns false instead of mirroring onto the screen.
        //
        // When the camera renders into a texture, the screen point is in that texture's pixels,
        // so it is scaled to the screen first.
        private static bool OnScreen(Camera cam, Vector3 world, out Vector2 gui)
        {
            gui = Vector2.zero;
            if (cam == null)
            {
                return false;
            }

            var sp = cam.WorldToScreenPoint(world);
            // A depth of 0.05 or less means the point is behind the camera or right at it. The
            // projection would otherwise mirror it onto the screen.
            if (sp.z <= 0.05f)
            {
                return false;
            }

            float sx = sp.x;
            float sy = sp.y;
            var target = cam.targetTexture;
            if (target != null && target.width > 0 && target.height > 0)
            {
                // For example, a 960-pixel-wide texture on a 1920-pixel screen doubles x.
                sx *= (float)Screen.width / target.width;
                sy *= (float)Screen.height / target.height;
            }

            // The 80-pixel margin lets a tag whose anchor is just past the edge still show in
            // part.
            if (sx < -80f || sx > Screen.width + 80f
                || sy < -80f || sy > Screen.height + 80f)
            {
                return false;
            }

            // Screen y counts up from the bottom and GUI y counts down from the top.
            gui = new Vector2(sx, Screen.height - sy);
            return true;
        }

        // Where a world point is pushed to when it has left the view: the left or right screen
        // edge, at its height. Returns false while the point is in front and on screen.
        private static bool EdgePoint(Camera cam, Vector3 world, out Vector2 gui, out bool left)
        {
            gui = Vector2.zero;
            left = false;
            if (cam == null)
            {
                return false;
            }

            var sp = cam.WorldToScreenPoint(world);
            bool behind = sp.z <= 0.05f;
            float sx = sp.x;
            float sy = sp.y;
            // A texture's pixels are scaled to the screen first, as in OnScreen.
            var target = cam.targetTexture;
            if (target != null && target.width > 0 && target.height > 0)
            {
                sx *= (float)Screen.width / target.width;
                sy *= (float)Screen.height / target.height;
            }
            if (behind)
            {
                // mirror it, because the projection does not refuse behind the viewer
                sx = Screen.width - sx;
                sy = Screen.height - sy;
            }

            float guiY = Screen.height - sy;
            bool on = sx >= 0f && sx <= Screen.width && guiY >= 0f && guiY <= Screen.height;
            if (!behind && on)
            {
                return false;
            }

            // The exact centre column counts as left.
            left = sx <= Screen.width * 0.5f;
            // Max keeps the clamp range valid on a screen under 8 pixels tall.
            gui = new Vector2(left ? 0f : Screen.width, Mathf.Clamp(guiY, 4f, Mathf.Max(4f, Screen.height - 4f)));
            return true;
        }

        // One measurement per distinct size and string, because the tags repaint every frame.
        // The key is a tuple rather than a concatenation so a lookup does not allocate.
        private static Vector2 Measure(int size, string text)
        {
            // Sizes are clamped to the same 8..60 as Style, so the measured style is the one later
            // drawn. Null text is measured as empty.
            var key = new ValueTuple<int, string>(Mathf.Clamp(size, 8, 60), text ?? string.Empty);
            if (!Sizes.TryGetValue(key, out var cached))
            {
                Words.text = key.Item2;
                cached = Style(Bright, key.Item1, false).CalcSize(Words);
                Sizes[key] = cached;
            }

            return cached;
        }

        private static GUIStyle Style(Dictionary<int, GUIStyle> cache, int size, bool shadow)
        {
            int clamped = Mathf.Clamp(size, 8, 60);
            Color color = shadow ? new Color(0f, 0f, 0f, 0.85f) : Color.white;

            // Bold, centred, one line; the shadow style prints its text literally.
            if (!cache.TryGetValue(clamped, out var style))
            {
                style = new GUIStyle(GUI.skin.label)
                {
                    fontSize = clamped,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false,
                    richText = !shadow
                };
                cache[clamped] = style;
            }

            style.normal.textColor = color;
            return style;
        }

        private static void DrawCarts(Settings s)
        {
            Camera cam = World.LabelCamera();
            if (cam == null || Carts.Labels.Count == 0)
            {
                return;
            }

            // The default is 20 when the setting is missing. After distance scaling the size may
            // reach 42, since 36 × 1.3 rounds to 47 and is capped.
            int size = Mathf.Clamp(s.CartsSize == null ? 20 : s.CartsSize.Value, 10, 36);

            bool meters = s.CartsMeters != null && s.CartsMeters.Value;
            foreach (var tag in Carts.Labels)
            {
                Vector2 gui;
                if (!OnScreen(cam, tag.LabelAt, out gui))
                {
                    continue;
                }

                Tag(gui, tag.Plain(meters), tag.Color, ShrinkWithDistance(size, tag.Distance, 42));
            }
        }

        private static void DrawRides(Settings s)
        {
            Camera cam = World.LabelCamera();
            if (cam == null || Vehicles.Labels.Count == 0)
            {
                return;
            }

            int size = Mathf.Clamp(s.RidesSize == null ? 20 : s.RidesSize.Value, 10, 36);

            bool meters = s.RidesMeters != null && s.RidesMeters.Value;
            foreach (var tag in Vehicles.Labels)
            {
                Vector2 gui;
                if (!OnScreen(cam, tag.LabelAt, out gui))
                {
                    continue;
                }

                Tag(gui, tag.Plain(meters), tag.Color, ShrinkWithDistance(size, tag.Distance, 42));
            }
        }

        private static void DrawTruck()
        {
            Camera cam = World.LabelCamera();
            if (cam == null)
            {
                return;
            }

            Vector3 truck = World.Truck;
            Vector2 gui;
            // The tag is anchored 0.375 m above the stored truck point.
            if (!OnScreen(cam, truck + Vector3.up * 0.375f, out gui))
            {
                return;
            }

            PlayerAvatar me = PlayerAvatar.instance;
            float dist = Vector3.Distance(Players.Origin(me, Players.Alive(me)), truck);
            int size = ShrinkWithDistance(20, dist, 42);
            // The colour is hex without '#', because Tag adds it.
            Tag(gui, "Truck " + Mathf.RoundToInt(dist) + "m", "ffd84d", size);
        }

        // One coloured tag with a shadow, centred just above the given point.
        private static void Tag(Vector2 at, string text, string color, int size)
        {
            GUIStyle look = Style(Bright, size, false);
            GUIStyle shade = Style(Shadow, size, true);
            Vector2 measured = Measure(size, text);

            // Text plus 18 px of padding, kept within 90..330 px.
            float w = Mathf.Clamp(measured.x + 18f, 90f, 330f);
            float h = measured.y + 6f;
            // The box's bottom sits 6 px above the anchor point.
            var r = new Rect(at.x - w / 2f, at.y - h - 6f, w, h);

            // Shadow first, then the colour over the top.
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), text, shade);
            GUI.Label(r, "<color=#" + color + ">" + text + "</color>", look);
        }

        private static void DrawMates(Settings s)
        {
            Camera cam = World.LabelCamera();
            if (cam == null)
            {
                return;
            }

            var mates = Players.Mates();
            if (mates == null || mates.Count == 0)
            {
                return;
            }

            bool showDead = s.MatesDead.Value;
            bool showAlive = s.MatesAlive.Value;
            bool edgeDead = showDead && s.MatesDeadEdge.Value;
            bool edgeAlive = showAlive && s.MatesAliveEdge.Value;
            bool meters = s.MatesMeters != null && s.MatesMeters.Value;

            // These lists are static and reused, so they are emptied every frame before refilling.
            LeftEdge.Clear();
            RightEdge.Clear();

            foreach (var mate in mates)
            {
                // Your own avatar gets a tag only while it is dead.
                if (mate == null || (mate.IsMe && !mate.Dead))
                {
                    continue;
                }

                if (mate.Dead ? !showDead : !showAlive)
                {
                    continue;
                }

                // Measured before the on-screen test, because both the on-screen and the edge
                // placement need W and H.
                var tag = Fit(mate, s, meters);
                Vector2 gui;
                if (OnScreen(cam, mate.LabelAt, out gui))
                {
                    // The tag is kept fully inside the screen with a 4 px margin. Max keeps the
                    // lower bound when a tag is wider or taller than the screen.
                    Paint(new Rect(
                        Mathf.Clamp(gui.x - tag.W / 2f, 4f, Mathf.Max(4f, Screen.width - tag.W - 4f)),
                        Mathf.Clamp(gui.y - tag.H - 2f, 4f, Mathf.Max(4f, Screen.height - tag.H - 4f)),
                        tag.W, tag.H), tag);
                    continue;
                }

                // Off screen: an edge tag says which side the teammate is on.
                Vector2 at;
                bool left;
                if (!(mate.Dead ? edgeDead : edgeAlive)
                    || !EdgePoint(cam, mate.LabelAt, out at, out left))
                {
                    // edge tags are off for this kind of teammate, or it is still on screen
                    continue;
                }

                // Distance is used only to order tags on an edge.
                tag.Meters = mate.Meters;
                // The tag is centred vertically on the target's height, then kept inside the
                // screen.
                tag.WantY = Mathf.Clamp(at.y - tag.H / 2f, 4f, Mathf.Max(4f, Screen.height - tag.H - 4f));
                (left ? LeftEdge : RightEdge).Add(tag);
            }

            Stack(LeftEdge, true);
            Stack(RightEdge, false);
        }

        // One teammate's tag, shrunk until it fits the screen width.
        private static EdgeTag Fit(Mate mate, Settings s, bool meters)
        {
            int size = ShrinkWithDistance(Mathf.Clamp(s.MatesSize.Value, 10, 60), mate.Distance, 60);
            string text = mate.Plain(meters);
            // The cap never drops below 120 px, even on a very narrow screen.
            float cap = Mathf.Max(120f, Screen.width - 8f);

            Vector2 measured = Measure(size, text);
            // The size shrinks one point at a time down to 10. Every size tried is cached, so
            // later frames cost only lookups.
            while (size > 10 && measured.x + 14f > cap)
            {
                size -= 1;
                measured = Measure(size, text);
            }

            return new EdgeTag
            {
                Plain = text,
                Rich = mate.Rich(meters),
                W = Mathf.Clamp(measured.x + 14f, 72f, cap),
                H = measured.y + 4f,
                Look = Style(Bright, size, false),
                Shade = Style(Shadow, size, true)
            };
        }

        private static void Paint(Rect r, EdgeTag t)
        {
            GUI.Label(new Rect(r.x + 1f, r.y + 1f, r.width, r.height), t.Plain, t.Shade);
            GUI.Label(r, t.Rich, t.Look);
        }

        // Two mates at the same point would sit on top of each other, so tags on one edge are
        // pushed down until they no longer overlap. Order is by wanted height, then by distance,
        // so a tag is only ever pushed below the ones that want to sit above it.
        private static void Stack(List<EdgeTag> tags, bool left)
        {
            if (tags.Count == 0)
            {
                return;
            }

            tags.Sort(delegate (EdgeTag a, EdgeTag b)
            {
                // Top first; ties go by distance, nearest first.
                int byHeight = a.WantY.CompareTo(b.WantY);
                return byHeight != 0 ? byHeight : a.Meters.CompareTo(b.Meters);
            });

            var at = new Rect[tags.Count];
            float bottom = 4f;
            float over = 0f;
            for (int i = 0; i < tags.Count; i++)
            {
                var tag = tags[i];
                // Max keeps a right-edge tag wider than the screen from starting left of 8 px.
                float x = left
                    ? 8f
                    : Mathf.Max(8f, Screen.width - tag.W - 8f);
                // Each tag sits at its wanted height or 2 px below the previous one, whichever is
                // lower.
                float y = Mathf.Max(tag.WantY, bottom);
                at[i] = new Rect(x, y, tag.W, tag.H);
                bottom = y + tag.H + 2f;

                // How far the bottom passes the screen with a 4 px margin. With a 1080 px screen
                // and a bottom at 1100, over becomes 24.
                float excess = bottom - Screen.height + 4f;
                over = Mathf.Max(over, excess);
            }

            // If the stack is too tall for the screen, lift the whole stack rather than letting
            // the last tag fall off the bottom.
            for (int i = 0; i < tags.Count; i++)
            {
                if (over > 0f)
                {
                    // No tag goes above 4 px. A stack taller than the screen therefore still
                    // crowds together at the top.
                    at[i].y = Mathf.Max(4f, at[i].y - over);
                }

                Paint(at[i], tags[i]);
            }
        }
    }
}
