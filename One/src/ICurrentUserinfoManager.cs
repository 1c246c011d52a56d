/*
 * Exposes one settable UserinfoDto that callers can share.
 */
namespace One
{
    public interface ICurrentUserinfoManager
    {
        UserinfoDto CurrentUserinfo { get; set; }
    }
}
