using System;
using System.Collections.Generic;
using UnityEngine;

namespace HudWorld
{
    // One roster row for another player (or the local player's remains),
    // rebuilt each frame from the game's own player list.
    internal sealed class Mate
    {
        public string Name;
        public string Color; // hex, no alpha, for in-world labels
        public bool Dead;
        public bool IsMe;
        public float Distance;
        /// <summary>
        /// Rounded with Mathf.RoundToInt, which takes halves to the even neighbour: 2.5 gives 2,
        /// 3.5 gives 4. Display and sorting both use this value.
        /// </summary>
        public int Meters;
        public Vector3 LabelAt; // head-ish point above the avatar

        // Plain text without rich tags; the dead get a skull prefix.
        public string Plain(bool meters)
        {
            string text = Dead ? "☠ " + Name : Name;
            return meters ? text + " " + Meters + "m" : text;
        }

        public string Rich(bool meters)
        {
            string plain = "<color=#" + Color + ">" + Name + (meters ? " " + Meters + "m" : string.Empty) + "</color>";
            // The skull sits outside the colour tag so it stays red whatever the player's colour.
            return Dead ? "<color=#ff0000>☠</color> " + plain : plain;
        }

        // Info-panel row in the player's colour, with a red "Dead" marker
        // in front for the dead.
        public string InfoLine
        {
            get
            {
                string row = "<color=#" + Color + ">" + Name + " " + Meters + "m</color>";
                return Dead ? "<color=#ff4d4d>Dead</color> " + row : row;
            }
        }
    }

    internal static class Players
    {
        /// <summary>
        /// Per-frame alive cache keyed by instance ID; emptied when Time.frameCount moves on.
        /// </summary>
        private static readonly Dictionary<int, bool> AliveNow = new Dictionary<int, bool>();
        private static int _aliveFrame = -1;
        private static int _meFrame = -1;
        private static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        private static readonly HashSet<int> Known = new HashSet<int>();
        private static readonly Dictionary<int, Tint> Tints = new Dictionary<int, Tint>();

        private struct Tint
        {
            public int Slot;
            public string Hex;
            public float At;
        }
        /// <summary>
        /// Key is instance ID XOR a remains bit, so body and remains positions cache apart.
        /// </summary>
        private static readonly Dictionary<int, Spot> Spots = new Dictionary<int, Spot>();

        private struct Spot
        {
            public Vector3 Where;
            public float At;    // Time.time
        }
        private static readonly List<Mate> MatesNow = new List<Mate>();
        /// <summary>
        /// Mate objects are reused frame to frame. Rows from Mates are overwritten by the next
        /// build and should not be kept.
        /// </summary>
        private static readonly List<Mate> Pool = new List<Mate>();
        private static int _matesFrame = -1;
        private static int _countFrame = -1;
        private static int _total;
        private static int _alive;
        private static int _dead;
        private static int _hostId;

        public static List<PlayerAvatar> All
        {
            get
            {
                // Null whenever there is no GameDirector; callers handle that as an empty roster.
                return GameDirector.instance == null ? null : GameDirector.instance.PlayerList;
            }
        }

        // Drops every cached name, the host, the known roster and the tints,
        // e.g. on a session change.
        public static void Forget()
        {
            // Keeps cached positions and counts. ForgetShown is the reverse: it keeps the known
            // roster and the host.
            Names.Clear();
            _hostId = 0;
            Known.Clear();
            Tints.Clear();
            _me = null;
            _meFrame = -1;
        }

        // Clears what was shown: names, tints, positions and counts.
        public static void ForgetShown()
        {
            Names.Clear();
            Tints.Clear();
            Spots.Clear();
            _me = null;
            _meFrame = -1;
            _countFrame = -1;
            _total = _alive = _dead = 0;
        }

        // Alive unless the game marks the player dead or disabled; a marked
        // player with no death mark left and an active body still counts as
        // alive. Cached per frame.
        public static bool Alive(PlayerAvatar p)
        {
            if (p == null)
            {
                return false;
            }
            int frame = Time.frameCount;
            if (frame != _aliveFrame) { _aliveFrame = frame; AliveNow.Clear(); }
            int id = p.GetInstanceID();
            bool alive;
            if (!AliveNow.TryGetValue(id, out alive))
            {
                // Example: deadSet with no usable death head or spot but an active body reads
                // alive. deadSet with an active death head reads dead.
                alive = (!p.deadSet && !p.isDisabled) || (!HasDeathMark(p) && Body(p, true) != null);
                AliveNow[id] = alive;
            }
            return alive;
        }

        // The local avatar: the roster entry flagged local, else
        // PlayerAvatar.instance, else the first roster entry.
        private static PlayerAvatar _me;

        public static PlayerAvatar Me
        {
            get
            {
                int frame = Time.frameCount;
                // Cached per frame, a null result included.
                if (frame == _meFrame)
                {
                    return _me;
                }
                _meFrame = frame;
                PlayerAvatar first = null;
                List<PlayerAvatar> roster = All;
                if (roster != null)
                {
                    foreach (PlayerAvatar p in roster)
                    {
                        if (p == null)
                        {
                            continue;
                        }
                        first = first ?? p;
                        if (p.isLocal)
                        {
                            return _me = p;
                        }
                    }
                }
                // PlayerAvatar.instance wins over the first roster entry when no entry is flagged
                // local.
                return _me = (PlayerAvatar.instance != null ? PlayerAvatar.instance : first);
            }
        }

        // Roster counts: dead = roster minus alive. Counts are cached per
        // frame like the roster itself.
        public static void Counts(out int total, out int alive, out int dead)
        {
            int frame = Time.frameCount;
            // If Mates already ran this frame it has set _countFrame, and its counts are reused
            // without another pass.
            if (frame != _countFrame)
            {
                List<PlayerAvatar> roster = All;
                // Null roster entries count toward total but never as alive, so they land in dead.
                int newTotal = roster == null ? 0 : roster.Count;
                int newAlive = 0;
                if (roster != null)
                {
                    foreach (PlayerAvatar p in roster)
                    {
                        if (Alive(p))
                        {
                            newAlive++;
                        }
                    }
                }
                SetCounts(frame, newTotal, newAlive);
            }
            total = _total;
            alive = _alive;
            dead = _dead;
        }

        // Exact text for the Players counter.
        public static string CountLine()
        {
            int total;
            int alive;
            int dead;
            Counts(out total, out alive, out dead);
            return "Players: Dead " + dead + " | Alive " + alive + " | Total " + total;
        }

        // Every other player plus the local remains while dead, sorted by
        // Order and cached per frame. Distance is measured from Origin.
        public static List<Mate> Mates()
        {
            int now = Time.frameCount;
            // One build per frame; later calls in the same frame get the same list.
            if (now == _matesFrame)
            {
                return MatesNow;
            }
            _matesFrame = now;
            MatesNow.Clear();
            List<PlayerAvatar> roster = All;
            if (roster == null || roster.Count == 0)
            {
                SetCounts(now, 0, 0);
                return MatesNow;
            }
            PlayerAvatar me = Me;
            int alive = 0;
            // Measured once per build from the origin, not per row.
            Vector3 origin = me == null ? Vector3.zero : Origin(me, Alive(me));
            foreach (PlayerAvatar p in roster)
            {
                if (p == null)
                {
                    continue;
                }
                bool up = Alive(p);
                if (up)
                {
                    alive++;
                }
                // With no local avatar there are no rows, but alive is still counted. The living
                // local player is skipped; the dead local player stays in as a row marked IsMe.
                if (me == null || (p == me && up))
                {
                    continue;
                }
                // The dead are measured to their remains.
                float distance = Vector3.Distance(origin, Position(p, !up));
                // The pool grows only; it never shrinks.
                while (Pool.Count <= MatesNow.Count)
                {
                    Pool.Add(new Mate());
                }
                Mate row = Pool[MatesNow.Count];
                row.Name = Name(p);
                row.Color = Color(p);
                row.Dead = !up;
                row.IsMe = (p == me);
                row.Distance = distance;
                row.Meters = Mathf.RoundToInt(distance);
                row.LabelAt = LabelPoint(p, !up);
                MatesNow.Add(row);
            }
            // Alive was counted in this loop, so Counts later in the frame needs no second pass.
            SetCounts(now, roster.Count, alive);
            MatesNow.Sort(Order);
            return MatesNow;
        }

        // Where distances are measured from: the local body while alive;
        // while dead, the spectated living player or the camera, else the
        // local remains.
        public static Vector3 Origin(PlayerAvatar me, bool meAlive)
        {
            if (me == null)
            {
                return Vector3.zero;
            }
            if (meAlive)
            {
                return Position(me, false);
            }
            Vector3 spectate;
            if (SpectateOrigin(me, out spectate))
            {
                return spectate;
            }
            return Position(me, true);
        }

        // Body or remains position per avatar, cached for 0.15 s of scene time.
        public static Vector3 Position(PlayerAvatar p, bool remains)
        {
            if (p == null)
            {
                return Vector3.zero;
            }
            int id = p.GetInstanceID() ^ (remains ? 1 : 0);
            float now = Time.time;
            Spot cached;
            // Time.time is scaled, so while time scale is 0 a cached position does not expire.
            if (Spots.TryGetValue(id, out cached) && now - cached.At <= 0.15f)
            {
                return cached.Where;
            }
            Vector3 at;
            // Remains with no known spot fall back to the body, whether active or not.
            at = remains && RemainsAt(p, out at) ? at : LiveAt(p, !remains);
            Spots[id] = new Spot { Where = at, At = now };
            return at;
        }

        private static Vector3 LabelPoint(PlayerAvatar p, bool remains)
        {
            if (!remains)
            {
                // Above the live head node when the visuals are usable;
                // a little higher for the crowned player.
                PlayerAvatarVisuals visuals = p.playerAvatarVisuals;
                if (visuals != null && Players.Usable(visuals.transform, true)
                    && Players.Usable(visuals.headLookAtTransform, true))
                {
                    Vector3 head = visuals.headLookAtTransform.position;
                    // 0.35 m above the head node, 0.37 m for the crowned player.
                    head.y += 0.35f;
                    if (SessionManager.instance != null
                        && p == SessionManager.instance.CrownedPlayerGet())
                    {
                        head.y += 0.02f;
                    }
                    return head;
                }
            }
            // Fallback when the visuals are unusable: 0.35 m above remains, 2 m above a body.
            return Position(p, remains) + Vector3.up * (remains ? 0.35f : 2f);
        }

        private static bool RemainsAt(PlayerAvatar p, out Vector3 at)
        {
            // Order of preference: the grabbed head, an override transform, the trigger point, the
            // death spot, then the last navmesh position.
            PlayerDeathHead head = p.playerDeathHead;
            if (head != null)
            {
                if (head.physGrabObject != null)
                {
                    at = head.physGrabObject.transform.position;
                    return true;
                }
                if (head.overridePositionTransform != null)
                {
                    at = head.overridePositionTransform.position;
                    return true;
                }
                // A trigger point within about 0.03 m of the world origin (sqrMagnitude 0.001)
                // counts as never set.
                at = head.triggeredPosition.sqrMagnitude > 0.001f ? head.triggeredPosition : head.transform.position;
                return true;
            }
            if (p.deathSpot != null)
            {
                at = p.deathSpot.transform.position;
                return true;
            }
            at = p.LastNavmeshPosition;
            // A navmesh position at the world origin counts as unknown, so this returns false.
            return at.sqrMagnitude > 0.001f;
        }

        private static Vector3 LiveAt(PlayerAvatar p, bool active)
        {
            // An active transform first, then any usable one, then the avatar's own transform.
            Transform body = Body(p, active) ?? Body(p, false);
            return body == null ? p.transform.position : body.position;
        }

        private static Transform Body(PlayerAvatar p, bool active)
        {
            if (Usable(p.playerTransform, active))
            {
                return p.playerTransform;
            }
            if (Usable(p.transform, active))
            {
                return p.transform;
            }
            return null;
        }

        private static bool HasDeathMark(PlayerAvatar p)
        {
            PlayerDeathHead head = p.playerDeathHead;
            return (head != null && Usable(head.transform, true))
                || (p.deathSpot != null && Usable(p.deathSpot.transform, true));
        }

        // The main camera position, for when there is no spectate target.
        private static bool MainCamera(out Vector3 at)
        {
            Camera cam = Camera.main;
            at = cam != null ? cam.transform.position : Vector3.zero;
            return cam != null;
        }

        private static bool SpectateOrigin(PlayerAvatar me, out Vector3 at)
        {
            at = Vector3.zero;
            SpectateCamera cam = SpectateCamera.instance;
            if (cam == null)
            {
                return MainCamera(out at);
            }
            PlayerAvatar target = cam.playerOverride ?? cam.player;
            // Only a living player other than the local one serves as the origin; otherwise the
            // spectate camera's position is used.
            if (target != null && target != me && Alive(target))
            {
                at = Position(target, false);
                return true;
            }
            if (cam.MainCamera != null)
            {
                at = cam.MainCamera.transform.position;
                return true;
            }
            return MainCamera(out at);
        }

        internal static bool Usable(Transform t, bool active)
        {
            // scene.IsValid excludes objects outside a loaded scene, such as prefab assets.
            return t != null && t.gameObject != null && t.gameObject.scene.IsValid() && (!active || t.gameObject.activeInHierarchy);
        }

        private static string Name(PlayerAvatar p)
        {
            // Runs before the cache lookup, so a newcomer clears stale names and the host before
            // any are read.
            NoticeNewcomers();
            int id = p.GetInstanceID();
            string cached;
            if (Names.TryGetValue(id, out cached))
            {
                return cached;
            }
            string name = RawName(p);
            // The first host found in a naming pass is kept until Forget or a newcomer resets
            // _hostId.
            if (_hostId == 0 && IsHost(p))
            {
                _hostId = id;
            }
            if (_hostId == id)
            {
                // The prefix is part of the cached name, so it also shows in the name tiebreak
                // when sorting.
                name = "[Host] " + name;
            }
            Names[id] = name;
            return name;
        }

        // Tracks the roster by instance id. The first roster only seeds the
        // known set; a new avatar after that drops the cached names and the
        // host so they are read again.
        private static void NoticeNewcomers()
        {
            List<PlayerAvatar> roster = All;
            if (roster == null)
            {
                return;
            }
            // The first non-empty roster only seeds Known; a later unseen ID triggers the reset
            // below.
            bool firstRoster = Known.Count == 0 && roster.Count > 0;
            bool newcomer = false;
            foreach (PlayerAvatar p in roster)
            {
                if (p != null && !Known.Contains(p.GetInstanceID()))
                {
                    newcomer = true;
                    break;
                }
            }
            if (!firstRoster && !newcomer)
            {
                return;
            }
            Known.Clear();
            foreach (PlayerAvatar p in roster)
            {
                if (p != null)
                {
                    Known.Add(p.GetInstanceID());
                }
            }
            if (!firstRoster)
            {
                // Names and host are read again, so a join that changes the master client shows
                // up.
                Names.Clear();
                _hostId = 0; // host re-detects on the next named pass
            }
        }

        // Player name, then the Photon nickname, then the game's own read,
        // and only then the object name.
        private static string RawName(PlayerAvatar p)
        {
            if (!string.IsNullOrWhiteSpace(p.playerName))
            {
                return p.playerName.Trim();
            }
            string nick = null;
            try
            {
                // ?. covers an avatar with a view but no owner.
                nick = p.photonView != null ? p.photonView.Owner?.NickName : null;
            }
            catch
            {
                // Offline / single-player avatars can lack a live owner.
            }
            if (!string.IsNullOrWhiteSpace(nick))
            {
                return nick.Trim();
            }
            string name = null;
            try
            {
                name = SemiFunc.PlayerGetName(p);
            }
            catch
            {
                // The game's own read can be unavailable for a ghost/dummy.
            }
            if (!string.IsNullOrWhiteSpace(name))
            {
                return name.Trim();
            }
            if (string.IsNullOrWhiteSpace(p.name))
            {
                return "Unknown Player";
            }
            return p.name.Replace("(Clone)", string.Empty).Trim();
        }

        // The master client in a multiplayer session; single-player has no host.
        private static bool IsHost(PlayerAvatar p)
        {
            try
            {
                return SemiFunc.IsMultiplayer() && p.photonView != null && p.photonView.Owner != null
                    && p.photonView.Owner.IsMasterClient;
            }
            catch
            {
                // MasterClient unavailable outside a room (offline read).
                return false;
            }
        }

        // Main colour as lowercase hex, white until the game reports one.
        // Cached per equipped colour slot for 0.2 s of unscaled time.
        private static string Color(PlayerAvatar p)
        {
            int avatarId = p.GetInstanceID();
            int slot = ColorSlot(p);
            float now = Time.unscaledTime;
            Tint cached;
            // A cached hex is used only when it has the same known slot and is at most 0.2 s old.
            // With slot -1 it is neither used nor stored, so each call reads the colour again.
            if (slot >= 0 && Tints.TryGetValue(avatarId, out cached) && cached.Slot == slot
                && now - cached.At <= 0.2f && !string.IsNullOrWhiteSpace(cached.Hex))
            {
                return cached.Hex;
            }
            string hex = "ffffff";
            try
            {
                Color c = SemiFunc.PlayerGetColorMain(p);
                // An alpha near zero counts as no colour yet and leaves white.
                if (c.a > 0.01f)
                {
                    c.a = 1f;
                    // Six uppercase hex digits from Unity, lowered. Example: pure red gives
                    // "ff0000".
                    hex = ColorUtility.ToHtmlStringRGB(c).ToLowerInvariant();
                }
            }
            catch
            {
                // Cosmetics not ready yet; next build retries.
            }
            if (slot >= 0)
            {
                Tints[avatarId] = new Tint { Slot = slot, Hex = hex, At = now };
            }
            return hex;
        }

        // The equipped colour slot, colorsEquipped[5]. -1 means the game
        // hasn't written the slot yet.
        private static int ColorSlot(PlayerAvatar p)
        {
            try
            {
                int[] equipped = p.playerCosmetics != null ? p.playerCosmetics.colorsEquipped : null;
                // Index 5 needs at least six entries.
                return equipped != null && equipped.Length > 5 ? equipped[5] : -1;
            }
            catch
            {
                return -1;
            }
        }

        private static void SetCounts(int frame, int total, int alive)
        {
            _countFrame = frame;
            // Clamped so the counter never shows negatives. Example: total 4, alive 3 gives dead
            // 1; alive above total gives dead 0.
            _total = Math.Max(0, total);
            _alive = Math.Max(0, alive);
            _dead = Math.Max(0, total - alive);
        }

        // Dead before alive; within a group, nearest first; equal distances
        // keep the ordinal-name tiebreak so the list reads the same every frame.
        private static int Order(Mate a, Mate b)
        {
            if (ReferenceEquals(a, b))
            {
                return 0;
            }
            // The dead map to 0 and sort ahead of the living at 1.
            int compare = (a.Dead ? 0 : 1).CompareTo(b.Dead ? 0 : 1);
            if (compare != 0)
            {
                return compare;
            }
            compare = a.Meters.CompareTo(b.Meters);
            // Compares rounded metres, so 2.6 m and 3.4 m tie at 3 and fall to the name order.
            return compare == 0 ? string.CompareOrdinal(a.Name, b.Name) : compare;
        }
    }
}
