/*
 * Extends a correlation record with InsertedAt, stamped with the local clock at construction, and
 * copies the id, creation time and sender unchanged.
 */
namespace Peldera.MessageAccessInfra.Core
{
    public sealed class CorrelationConcurrentInfo : CorrelationInfo
    {
        public DateTimeOffset InsertedAt { get; set; }

        public CorrelationConcurrentInfo(CorrelationInfo correlationInfo) : base(correlationInfo.CorrelationId, 
            correlationInfo.CreatedAt, 
            correlationInfo.SentFrom)
        {
            InsertedAt = DateTimeOffset.Now;
        }
    }
}
