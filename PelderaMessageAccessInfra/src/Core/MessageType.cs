/*
 * Kind of message; every Message constructor leaves it at Regular.
 */
namespace Peldera.MessageAccessInfra.Core
{
    public enum MessageType
    {
        Regular,
        Retry
    }
}
