/*
 * Exposes the session token as one readable, writable string.
 */
namespace One
{
    public interface IAuthenticationManager
    {
        string Token { get; set; }
    }
}
