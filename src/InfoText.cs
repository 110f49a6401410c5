/*
 * Builds the text block of enemy, value and player lines that the map panel shows, following the
 * on or off switches in Settings. Rebuild gathers the value lines first. It then writes the enemy
 * lines, the value lines and the player count line as separate groups into one newline-joined
 * string, which Text holds until the next Rebuild or Clear. MonsterLines records how many leading
 * lines are enemy lines, so a reader can split them off.
 */
using System.Collections.Generic;
using System.Text;

namespace HudWorld;

/// <summary>
/// The enemy and level footer. <see cref="MonsterLines"/> counts the enemy lines because the panel
/// draws them on their own.
/// </summary>
internal static class InfoText
{
    private static readonly StringBuilder Out = new StringBuilder(1024);

    /// <summary>
    /// _anySection marks that some group has been written, and _inSection that the current group
    /// has begun. Line reads both to pick its separators.
    /// </summary>
    private static bool _anySection;
    private static bool _inSection;

    public static string Text { get; private set; } = string.Empty;

    public static int MonsterLines { get; private set; }

    public static void Clear()
    {
        Text = string.Empty;
        MonsterLines = 0;
    }

    public static void Rebuild(Settings s)
    {
        // A missing entry counts as on for these three master switches, while the sub-switches
        // below are read without a null check.
        var monsters = s.MonstersOn == null || s.MonstersOn.Value;
        var values = s.ValuesOn == null || s.ValuesOn.Value;
        var players = s.ListOn == null || s.ListOn.Value;

        var breakdown = monsters && s.MonstersPerType.Value;
        var enemyTotal = monsters && s.MonstersTotal.Value;
        var playerCounts = players && s.ListCounts.Value;
        // Survey runs before the counts below are read, so Breakdown and Total reflect this
        // rebuild.
        Monsters.Survey(breakdown || enemyTotal, breakdown);

        var lines = new List<string>(12);
        if (values)
        {
            var small = s.SmallCartCount != null && s.SmallCartCount.Value;
            var big = s.BigCartCount != null && s.BigCartCount.Value;
            if (small || big)
            {
                Carts.Count(out var carts, out var smallCarts);
                if (small) lines.Add("Small Cart: " + smallCarts);
                if (big) lines.Add("Cart: " + carts);
            }
            var scouts = s.KartCount != null && s.KartCount.Value;
            var haulers = s.CargoCount != null && s.CargoCount.Value;
            if (scouts || haulers)
            {
                Vehicles.Count(out var scoutCount, out var haulerCount);
                if (scouts) lines.Add("Scout: " + scoutCount);
                if (haulers) lines.Add("Hauler: " + haulerCount);
            }
            if (s.CosmeticBoxes != null && s.CosmeticBoxes.Value)
            {
                // The rarity tally is only asked for while the map is up. A null or empty tally
                // falls back to the plain box count.
                var tally = s.BoxRarity != null && s.BoxRarity.Value && Session.MapUp ? BoxRarity.Text() : null;
                lines.Add(!string.IsNullOrEmpty(tally) ? tally : "Cosmetic Boxes: " + Registry.PrizeBoxes);
            }
            AddMapValues(s, lines);
            if (s.LevelLine.Value) lines.Add(LevelLine());
        }

        Out.Clear();
        _anySection = false;
        _inSection = false;
        // No breakdown entry or total line is ever blank, so Line writes every one of them and
        // this count matches the leading lines of Text.
        MonsterLines = (breakdown ? Monsters.Breakdown.Count : 0) + (enemyTotal ? 1 : 0);
        if (breakdown)
            foreach (var kv in Monsters.Breakdown) Line(s, kv.Key + ": " + kv.Value);
        if (enemyTotal) Line(s, "Enemies: " + Monsters.Total);
        _inSection = false;
        foreach (var line in lines) Line(s, line);
        if (playerCounts)
        {
            _inSection = false;
            Line(s, Players.CountLine());
        }
        Text = Out.ToString();
    }

    private static void AddMapValues(Settings s, List<string> into)
    {
        var progress = s.Progress.Value;
        var left = s.MapLeft.Value;
        if (!progress && !left) return;
        MoneyLine(s, World.Valuables(false), progress, left, into);
    }

    private static void MoneyLine(Settings s, List<ValuableObject> live, bool progress, bool left,
        List<string> into)
    {
        var ready = Ledger.Read(live, out var mapValue, out var startValue);
        Haul.ReadHaulList();
        Haul.ReadCarts();
        var percent = ready ? Progression.Percent(live, mapValue, startValue, out _, out _) : 0;

        if (!left)
        {
            into.Add("Extraction Progress: " + percent + "%");
            return;
        }
        var showsRemaining = s.CompactShowsRemaining;
        // With CompactShowsRemaining the line shows the uncollected value, otherwise the whole map
        // value. Both are 0 until Ledger.Read reports ready, and when progress is also on the
        // percent is appended after a slash.
        var funds = !ready ? 0 : showsRemaining ? Progression.Uncollected(live) : mapValue;
        var line = (showsRemaining ? "Map Remaining Funds" : "Map Total Funds") + ": " + Money.Format(funds);
        if (progress) line += " / " + percent + "%";
        into.Add(line);
    }

    private static string LevelLine()
    {
        var name = "Unknown";
        var level = RunManager.instance != null ? RunManager.instance.levelCurrent : null;
        if (level != null && !string.IsNullOrWhiteSpace(level.NarrativeName)) name = level.NarrativeName.Trim();
        // Levels completed plus one gives the current level, so two completed levels give Level: 3
        // followed by the trimmed narrative name or Unknown.
        return "Level: " + (SemiFunc.RunGetLevelsCompleted() + 1) + " - " + name;
    }

    private static void Line(Settings s, string line)
    {
        // Blank lines are dropped. Within a group, lines are joined by one newline. The first line
        // of a later group gets one newline, or two when InfoGaps is on. So with gaps on, A: 1
        // followed by Cart: 2 becomes A: 1, an empty line, then Cart: 2.
        if (string.IsNullOrWhiteSpace(line)) return;
        if (_inSection)
        {
            Out.Append('\n');
        }
        else
        {
            if (_anySection)
            {
                Out.Append('\n');
                if (s.InfoGaps.Value) Out.Append('\n');
            }
            _anySection = true;
            _inSection = true;
        }
        Out.Append(line);
    }
}
