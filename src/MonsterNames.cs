using System.Text;

namespace HudWorld;

/// <summary>Strips the engine's staging and size markers off a kit name.</summary>
internal static class MonsterNames
{
    public static string Clean(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return string.Empty;

        string s = Tidy(raw.Trim());
        string head = CutTail(s);
        // If the cut leaves nothing because the name starts with a tail word, the tidied name is
        // kept whole.
        return head.Length > 0 ? head : s;
    }

    /// <summary>Underscores and dashes to spaces, a space at each camel seam, and the engine's
    /// staging prefixes dropped along with whitespace runs.</summary>
    private static string Tidy(string s)
    {
        // The prefixes go before dashes become spaces, because "Enemy - " contains a dash.
        s = s.Replace("(Clone)", "")
             .Replace("Enemy Group - ", "")
             .Replace("Enemy - ", "")
             .Replace('_', ' ')
             .Replace('-', ' ')
             .Trim();

        StringBuilder sb = new StringBuilder(s.Length + 8);
        for (int i = 0; i < s.Length; i++)
        {
            // A space goes only between an ASCII lowercase and an ASCII uppercase letter:
            // "HeadMan" becomes "Head Man", and "ABC" is left alone.
            if (i > 0 && char.IsUpper(s[i]) && s[i] <= 'Z' && s[i - 1] >= 'a' && s[i - 1] <= 'z')
                sb.Append(' ');
            sb.Append(s[i]);
        }
        s = sb.ToString();

        int from = 0;
        // Whitespace must follow "Enemy", so "EnemyDuck", already split to "Enemy Duck", becomes
        // "Duck", while "Enemyish" is kept.
        if (s.Length > 5 && s.StartsWith("Enemy", System.StringComparison.OrdinalIgnoreCase)
            && char.IsWhiteSpace(s[5]))
        {
            from = 5;
            while (from < s.Length && char.IsWhiteSpace(s[from])) from++;
        }

        return Squeeze(s.Substring(from));
    }

    private static string Squeeze(string s)
    {
        StringBuilder sb = new StringBuilder(s.Length);
        bool gap = false;

        foreach (char ch in s)
        {
            // Leading and trailing whitespace is dropped, and each inner run becomes one space.
            if (char.IsWhiteSpace(ch)) { gap = true; continue; }
            if (gap && sb.Length > 0) sb.Append(' ');
            gap = false;
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Words the engine's staging markers start with; <see cref="CutTail"/> cuts a name at the
    /// earliest one that stands as a whole word, trying them in the order written here.
    /// </summary>
    private static readonly string[] TailWords =
    {
        "Anim", "Animation System", "Always Active", "Attaching", "Bot Tilt",
        "Bomb", "Camera Visuals", "Catch Cutscene", "Chase Offset", "Controller",
        "Cute Face", "Director", "Explosion", "Eye", "Eye Idle", "Eye Target",
        "Eye Tilt", "Eye Tremble", "Float", "Fuse", "Gas Checker", "Gas Guider",
        "Hair", "Hair Lean", "Hair Target", "Hair Tilt", "Heal Aura", "Hive Attack",
        "Lean", "Local Camera", "Loop", "Old", "Particle", "Particle Puke Collision",
        "Player Avatar Attached", "Pupil", "Screen Vein Effect", "Sphere Effect",
        "Stun Fly", "Tentacle", "Tilt", "Up", "Visual", "Visuals",
    };

    /// <summary>Cuts <paramref name="s"/> at the earliest position where a listed word stands
    /// as a whole word, and trims what is left.</summary>
    private static string CutTail(string s)
    {
        for (int i = 0; i < s.Length; i++)
        {
            // A match may start only at a word boundary.
            if (i > 0 && IsWordChar(s[i - 1])) continue;

            foreach (string word in TailWords)
            {
                int end = i + word.Length;
                if (end > s.Length) continue;
                if (string.Compare(s, i, word, 0, word.Length,
                    System.StringComparison.OrdinalIgnoreCase) != 0) continue;
                // Whole words only, so "Eyeball" is not cut at "Eye".
                if (end < s.Length && IsWordChar(s[end])) continue;

                // The earliest position wins over list order: "Duck Eye Idle" becomes "Duck".
                return s.Substring(0, i).Trim();
            }
        }
        return s.Trim();
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';
}
