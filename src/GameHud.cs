using TMPro;
using UnityEngine;

namespace HudWorld
{
    /// <summary>
    /// Tools for finding the game's own text boxes and for making text materials
    /// with the same look as the game.
    /// </summary>
    internal static class GameHud
    {
        /// <summary>
        /// Both materials are built once and reused until replaced; GreenGlow exposes the first and
        /// CrispGreen returns the second.
        /// </summary>
        private static Material _greenGlow, _crispGreen;

        // The game writes its values in this slightly muted teal.
        public static readonly Color Value = new Color(0.7882f, 0.9137f, 0.9020f, 1f);
        /// <summary>
        /// Same teal as Value at alpha 0.86, so labels read slightly dimmer than their values.
        /// </summary>
        public static readonly Color Label = new Color(0.7882f, 0.9137f, 0.9020f, 0.86f);

        public static string Hex(Color c)
        {
            // Gives eight hex digits with alpha. Label's alpha of 0.86 becomes DB (0.86 × 255 ≈
            // 219).
            return ColorUtility.ToHtmlStringRGBA(c);
        }

        /// <summary>
        /// One muted label with its value, in the same HTML as the game writes its own lines.
        /// </summary>
        public static string Pair(string label, string value)
        {
            // The invariant culture keeps upper-casing the same in every system locale. The two
            // spaces separate label from value.
            return "<size=76%><color=#" + Hex(Label) + ">" + label.ToUpperInvariant() +
                   "</color></size>  <color=#" + Hex(Value) + ">" + value + "</color>";
        }

        /// <summary>
        /// The game's own root object for its text boxes.
        /// </summary>
        public static GameObject Root
        {
            // GameObject.Find searches the whole scene by name on every read and only sees active
            // objects. An inactive or missing hud gives null.
            get { return GameObject.Find("Game Hud"); }
        }

        /// <summary>
        /// The Tax Haul text component, or null while it cannot be found.
        /// </summary>
        public static TMP_Text HaulText
        {
            get
            {
                GameObject h = GameObject.Find("Tax Haul");
                return h != null ? h.GetComponent<TMP_Text>() : null;
            }
        }

        /// <summary>
        /// A copy of the given material with a dark underlay behind the glyphs. Dilate
        /// thickens the backing; softness blurs it. A copy is made so the game's own
        /// materials are never touched.
        /// </summary>
        public static Material Shadowed(Material from, float dilate, float softness)
        {
            // Each call returns a new material that the caller owns and must destroy.
            Material m = new Material(from);
            // Dark solid backing.
            SetColor(m, ShaderUtilities.ID_UnderlayColor, new Color(0f, 0f, 0f, 0.72f));
            SetFloat(m, ShaderUtilities.ID_UnderlayOffsetX, 0f);
            // A negative Y offset drops the backing slightly below the glyphs.
            SetFloat(m, ShaderUtilities.ID_UnderlayOffsetY, -0.18f);
            SetFloat(m, ShaderUtilities.ID_UnderlayDilate, dilate);
            SetFloat(m, ShaderUtilities.ID_UnderlaySoftness, softness);
            return m;
        }

        /// <summary>
        /// A copy stripped of every underlay, outline, bevel and glow.
        /// </summary>
        public static Material Plain(Material from)
        {
            Material m = new Material(from);
            MakePlain(m);
            return m;
        }

        public static void MakePlain(Material m)
        {
            // Zeroes every effect value as well as turning the keywords off, so a later keyword
            // switch cannot bring back an old effect.
            SetFloat(m, ShaderUtilities.ID_UnderlayDilate, 0f);
            SetFloat(m, ShaderUtilities.ID_UnderlaySoftness, 0f);
            SetFloat(m, ShaderUtilities.ID_UnderlayOffsetX, 0f);
            SetFloat(m, ShaderUtilities.ID_UnderlayOffsetY, 0f);
            SetColor(m, ShaderUtilities.ID_UnderlayColor, Color.clear);
            SetFloat(m, ShaderUtilities.ID_GlowPower, 0f);
            SetFloat(m, ShaderUtilities.ID_OutlineWidth, 0f);
            SetFloat(m, ShaderUtilities.ID_OutlineSoftness, 0f);
            SetColor(m, ShaderUtilities.ID_OutlineColor, Color.clear);
            SetFloat(m, ShaderUtilities.ID_BevelAmount, 0f);
            // The shader only takes its effect code paths when these KEYWORDS are on - the
            // property values alone do nothing.
            m.DisableKeyword("OUTLINE_ON");
            m.DisableKeyword("BEVEL_ON");
            m.DisableKeyword("UNDERLAY_ON");
        }

        /// <summary>
        /// The clock's green glow material made by <see cref="GreenGlowForClock"/>, or null.
        /// </summary>
        public static Material GreenGlow
        {
            get
            {
                // Null until GreenGlowForClock has had a non-null material, and again after
                // DropGreenGlow.
                return _greenGlow;
            }
        }

        /// <summary>
        /// The clock's material: a green underlay halo and a green glow over a copy of the
        /// given material.
        /// </summary>
        public static Material GreenGlowForClock(Material from)
        {
            // A null source changes nothing and returns whatever was built before, possibly null.
            if (from != null)
            {
                _greenGlow = new Material(from);
                SetColor(_greenGlow, ShaderUtilities.ID_UnderlayColor, new Color(0.0f, 0.35f, 0.08f, 0.72f));
                SetFloat(_greenGlow, ShaderUtilities.ID_UnderlayDilate, 0.24f);
                SetFloat(_greenGlow, ShaderUtilities.ID_UnderlaySoftness, 0.18f);
                SetColor(_greenGlow, ShaderUtilities.ID_GlowColor, new Color(0.00f, 1.00f, 0.20f, 0.50f));
                SetFloat(_greenGlow, ShaderUtilities.ID_GlowPower, 0.35f);
            }
            return _greenGlow;
        }

        /// <summary>
        /// Cached: the same font atlas gets the same material back. A null source returns the
        /// cache, which may itself be null.
        /// </summary>
        public static Material CrispGreen(Material from)
        {
            if (from == null)
            {
                return _crispGreen;
            }
            // The cache is keyed on the main texture alone. A different source material with the
            // same atlas still gets the cached copy.
            if (_crispGreen != null && _crispGreen.mainTexture == from.mainTexture)
            {
                return _crispGreen;
            }

            Material m = new Material(from);
            m.name = "HudUiRepoWorld_ClassicListMaterial";
            // Everything is cleared first so only the face dilate and underlay set below shape the
            // look.
            MakePlain(m);

            // A slightly thickened face with a dark offset underlay.
            SetFloat(m, ShaderUtilities.ID_FaceDilate, 0.08f);
            SetColor(m, ShaderUtilities.ID_UnderlayColor, new Color(0f, 0.08f, 0.02f, 0.90f));
            SetFloat(m, ShaderUtilities.ID_UnderlayOffsetX, 0.08f);
            SetFloat(m, ShaderUtilities.ID_UnderlayOffsetY, -0.12f);
            SetFloat(m, ShaderUtilities.ID_UnderlayDilate, 0.10f);
            SetFloat(m, ShaderUtilities.ID_UnderlaySoftness, 0f);
            m.EnableKeyword("UNDERLAY_ON");
            _crispGreen = m;
            return _crispGreen;
        }

        public static void DropGreenGlow()
        {
            // Object.Destroy runs at the end of the frame; clearing the field makes GreenGlow
            // report null at once.
            if (_greenGlow != null) Object.Destroy(_greenGlow);
            _greenGlow = null;
        }

        // Writes a float only when the shader really has that property, so this works
        // whichever TextMeshPro version the game ships.
        public static void SetFloat(Material m, int id, float v)
        {
            // A missing property is skipped silently, so a shader without it just keeps its own
            // look.
            if (m.HasProperty(id))
            {
                m.SetFloat(id, v);
            }
        }

        public static void SetColor(Material m, int id, Color c)
        {
            if (m.HasProperty(id))
            {
                m.SetColor(id, c);
            }
        }
    }
}
