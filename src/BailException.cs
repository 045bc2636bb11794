using System;

namespace HolyHolyHoly;

// thrown from code running off the main thread to abandon the current recalculation
// so the body is recalculated on the main thread instead. a single cached instance is
// used because this is a hot path.
internal sealed class BailException : Exception
{
    /// <summary>
    /// The message is fixed because the single instance is shared by every thread.
    /// </summary>
    private BailException() : base("HolyHolyHOLY: recalculation moved to the main thread") { }

    public static readonly BailException Instance = new BailException();
}
