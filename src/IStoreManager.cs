/*
 * Contract for a store with separate load and save operations.
 */
namespace Pelvenia.Security
{
    public interface IStoreManager
    {
        void Load();
        void Save();
    }
}
