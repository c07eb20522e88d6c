/*
 * A named role; each user record lists the roles it holds.
 */
namespace Pelvenia.Common.Model.Security
{
    public class UserRole
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
