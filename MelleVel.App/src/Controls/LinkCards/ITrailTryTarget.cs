namespace MelleVel.App.Controls.LinkCards;

/// <summary>Something that draws a trail under a pointer that the try pad forwards to it.</summary>
internal interface ITrailTryTarget
{
    /// <summary>The pointer is at this point, as fractions 0..1 of the target's size.</summary>
    void TryPointerAt(double fractionX, double fractionY);

    void TryPointerLeft();

    /// <summary>Plays the short demonstration path.</summary>
    void PlayDemonstration();
}
