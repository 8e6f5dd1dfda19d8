/*
 * Extends the refined effect contract with an Update overload that takes TrailInput2.
 */
namespace MelleVel;

public interface ITrailInputEffect : ITrailEffect2
{
    void Update(TrailInput2 input, double dtSeconds);
}
