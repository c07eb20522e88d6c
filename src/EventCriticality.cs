/*
 * The severity of an event; EventLogger writes it out by name.
 */
namespace Pelvenia.Common
{
    public enum EventCriticality
    {
        Error,
        Information
    }
}
