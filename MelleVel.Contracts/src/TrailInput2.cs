namespace MelleVel;

/// <summary>
/// Per-tick input: the pointer snapshot plus discrete events, wheel and drag
/// amounts, time bucket, theme and an optional monitor topology.
/// </summary>
public readonly struct TrailInput2
{
    /// <summary>
    /// Omitted arguments give no events, zero wheel and drag, time bucket 1, light theme and no
    /// topology.
    /// </summary>
    public TrailInput2(TrailInput pointer,
                       TrailInputEvents events = TrailInputEvents.None,
                       double wheelDelta = 0.0,
                       double dragExtent = 0.0,
                       int timeBucket = 1,
                       bool darkTheme = false,
                       TrailTopology? topology = null)
    {
        Pointer = pointer;
        Events = events;
        WheelDelta = wheelDelta;
        DragExtent = dragExtent;
        TimeBucket = timeBucket;
        DarkTheme = darkTheme;
        // A null topology is stored as given; readers have to handle its absence.
        Topology = topology;
    }

    public TrailInput Pointer { get; }
    public TrailInputEvents Events { get; }
    public double WheelDelta { get; }
    public double DragExtent { get; }
    public int TimeBucket { get; }
    public bool DarkTheme { get; }
    public TrailTopology? Topology { get; }
}
