namespace Ralderix.Core
{
    /// <summary>
    /// Receives each committed zone transition, or an initialization notice (null transition,
    /// initializedNow true) for a zone initialized by the request.
    /// </summary>
    public interface IAuthorityTransitionSink
    {
        void Committed(ZoneKey zone, AuthorityZoneTransition transition, bool initializedNow);
    }
}
