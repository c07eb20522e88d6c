/*
 * Enumerates four authenticator kinds, including None for no mechanism.
 */
namespace Pelvenia.Security
{
    public enum AuthenticatorType
    {
        Ldap,
        Basic,
        Internal,
        None
    }
}
