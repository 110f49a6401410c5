using System.Collections.Generic;
using UnityEngine;

namespace HudWorld;

/// <summary>The current and the highest known value of each valuable in the level, with running
/// sums of both. An entry that falls to zero is dropped from the book.</summary>
internal static class Ledger
{
    /// <summary>
    /// Put keeps Peak at least Now, and every booked entry has Now above zero.
    /// </summary>
    private struct Entry
    {
        public float Now;
        public float Peak;
    }

    private static readonly Dictionary<int, Entry> Book = new Dictionary<int, Entry>();
    /// <summary>
    /// -1 makes the first ForLevel call for any other level number wipe the book and start over.
    /// </summary>
    private static int _level = -1;
    private static float _sumNow;
    private static float _sumPeak;
    private static float _start;
    private static bool _hasStart;

    /// <summary>Current value, never below zero.</summary>
    public static float Now(ValuableObject v) =>
        v != null ? Mathf.Max(0f, v.dollarValueCurrent) : 0f;

    public static float Original(ValuableObject v) =>
        v != null ? Mathf.Max(0f, v.dollarValueOriginal) : 0f;

    /// <summary>Whether the game has set a value on it.</summary>
    public static bool Priced(ValuableObject v) => v != null && v.dollarValueSet;

    public static bool Counts(ValuableObject v) =>
        Priced(v) && (Now(v) > 0f || Original(v) > 0f);

    /// <summary>Forgets the level and everything booked for it.</summary>
    public static void Forget()
    {
        _level = -1;
        _start = 0f;
        _hasStart = false;
        Wipe();
    }

    /// <summary>Books a valuable at its current value once it has been priced.</summary>
    public static void OnPriced(ValuableObject v)
    {
        // ForLevel runs first so that a change of level clears the book before this entry goes in.
        ForLevel(Session.LevelNumber);
        if (v == null) return;
        float now = Now(v);
        if (now > 0f) Put(v.GetInstanceID(), now, Mathf.Max(now, Original(v)));
    }

    /// <summary>Books a valuable at a known price.</summary>
    public static void OnPriced(ValuableObject v, float price)
    {
        ForLevel(Session.LevelNumber);
        if (v != null && price > 0f) Put(v.GetInstanceID(), price, Mathf.Max(price, Original(v)));
    }

    /// <summary>One broke, and what it cost the ledger is known.</summary>
    public static void OnBroken(ValuableObject v, float lost)
    {
        ForLevel(Session.LevelNumber);
        if (v == null || lost <= 0f) return;
        int id = v.GetInstanceID();
        // An unbooked valuable is booked at its current value, and lost is not taken off it. If a
        // booked one falls to zero or below, Put drops it: Now 100 less 150 lost leaves nothing.
        if (Book.TryGetValue(id, out Entry e)) Put(id, e.Now - lost, e.Peak);
        else OnPriced(v);
    }

    /// <summary>One came out of the level and goes no further.</summary>
    public static void OnGone(ValuableObject v)
    {
        ForLevel(Session.LevelNumber);
        if (v != null) Take(v.GetInstanceID());
    }

    /// <summary>Books the level anew from the live valuables.</summary>
    public static void Rebuild(List<ValuableObject> live)
    {
        ForLevel(Session.LevelNumber);
        Wipe();
        if (live == null) return;
        foreach (ValuableObject v in live)
        {
            if (Counts(v)) Put(v.GetInstanceID(), Now(v), Original(v));
        }
    }

    /// <summary>The level's current value and the highest value it has been seen at, from the
    /// live valuables and never below the booked sums. False while nothing has a value.</summary>
    public static bool Read(List<ValuableObject> live, out float mapValue, out float startValue)
    {
        mapValue = 0f;
        startValue = 0f;
        ForLevel(Session.LevelNumber);

        float now = 0f, peak = 0f;
        bool any = false;
        if (live != null)
        {
            foreach (ValuableObject v in live)
            {
                if (!Counts(v)) continue;
                any = true;
                float n = Now(v), o = Original(v);
                now += n;
                peak += o;
                Put(v.GetInstanceID(), n, o);
            }
        }
        // False only when neither the live list nor the book holds any value.
        if (!any && _sumNow <= 0f && _sumPeak <= 0f) return false;

        // The booked sums set a floor, so a valuable missing from the live list but still booked
        // keeps counting.
        now = Mathf.Max(now, _sumNow);
        peak = Mathf.Max(peak, _sumPeak);
        float measured = Mathf.Max(now, peak);
        // Within a level the start value only rises: measured 5000 and then 4200 keeps the start
        // at 5000.
        if (!_hasStart || measured > _start) { _start = measured; _hasStart = _start > 0f; }
        if (!_hasStart) return false;

        mapValue = Mathf.Max(0f, now);
        startValue = Mathf.Max(mapValue, _start);
        return true;
    }

    private static void ForLevel(int level)
    {
        if (level == _level) return;
        _level = level;
        _start = 0f;
        _hasStart = false;
        Wipe();
    }

    private static void Wipe()
    {
        Book.Clear();
        _sumNow = 0f;
        _sumPeak = 0f;
    }

    private static void Put(int key, float now, float peak)
    {
        // Key 0 is never booked.
        if (key == 0) return;
        if (now <= 0f)
        {
            Take(key);
            return;
        }
        // Peak is raised to at least now: now 80 with peak 60 books a peak of 80.
        peak = Mathf.Max(Mathf.Max(0f, peak), now);
        if (Book.TryGetValue(key, out Entry old))
        {
            // The sums move by the difference only, so they never need a full re-sum.
            _sumNow += now - old.Now;
            _sumPeak += peak - old.Peak;
        }
        else
        {
            _sumNow += now;
            _sumPeak += peak;
        }
        Book[key] = new Entry { Now = now, Peak = peak };
    }

    private static void Take(int key)
    {
        if (key == 0 || !Book.TryGetValue(key, out Entry e)) return;
        // Clamped so float drift cannot leave a sum below zero.
        _sumNow = Mathf.Max(0f, _sumNow - e.Now);
        _sumPeak = Mathf.Max(0f, _sumPeak - e.Peak);
        Book.Remove(key);
    }
}
