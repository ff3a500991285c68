/*
 * Where a message payload lives: at a storage path or inline.
 */
namespace Peldera.MessageAccessInfra.Core
{
    public enum MessageObjectLocation
    {
        Bucket,
        Message
    }
}
