/*
 * Defines a shared constant holding the administrator role name.
 */
namespace Pelvenia.Security
{
    public class Constants
    {
        public const string AdministratorRole = "Administrator";
    }
}
