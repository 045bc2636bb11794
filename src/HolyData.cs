using System.Collections.Generic;

namespace HolyHolyHoly;

// one thread's worth of recalculation state: the thread-static hooks read this instead
// of the game's statics, and the Set*s queue their side effects instead of running them
internal sealed class HolyData
{
    public bool queued;
    /// <summary>
    /// Each Deferred records its kind and operands so the effect can be replayed later on the main
    /// thread.
    /// </summary>
    public readonly List<Deferred> deferred = new List<Deferred>();
    /// <summary>
    /// Values from before the recalculation; the health replay uses the max health and shield
    /// deltas.
    /// </summary>
    public float prevLevel;
    public float prevMaxHealth;
    public float prevMaxShield;
    public object statMods;
    public object customStats; // this thread's custom stats, or null

    // set when the recalculation has to be redone on the main thread
    public bool needsSync;
    // which gate requested the move to the main thread
    public int bailSite;

    // an exception that escaped this body's recalculation
    public System.Exception error;

    public void Add(Kind kind, float a = 0f, float b = 0f, object o = null, object[] args = null)
    {
        deferred.Add(new Deferred { kind = kind, a = a, b = b, o = o, args = args });
    }

    public enum Kind { Health, Level, Scale, Visuals, Event, Method, Delegate }

    public struct Deferred
    {
        public Kind kind;
        public float a, b;
        public object o;
        public object[] args; // Method: [instance?, args...]  Delegate: explicit args
    }
}
