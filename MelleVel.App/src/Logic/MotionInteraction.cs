namespace MelleVel.App.Logic;

/// <summary>A moment of motion the motion policy gives a duration.</summary>
public enum MotionInteraction
{
    ButtonHover,
    ButtonPress,
    CardEnter,
    TileHover,
    Arming,
    Success,
    ToastEnter,
    ToastExit,
    UndoRing,
    Toggle,
    Thinking,
    PageTransition,
    TrailDemo,
    Error,
}

/// <summary>
/// A confetti piece; one per slot 0 to 5. The names are the suffixes of the
/// Kids.Image.Confetti.* image resources.
/// </summary>
public enum ConfettiShape
{
    GoldStar,
    PinkHeart,
    BlueCircle,
    GreenSquare,
    PurpleDiamond,
    OrangeTriangle,
}
