/*
 * Holds the correlation id, creation time and sender name that travel with a message. Every
 * constructor except the full one stamps CreatedAt with the current local time.
 */
namespace Peldera.MessageAccessInfra.Core
{
    public class CorrelationInfo
    {
        public Guid CorrelationId { get; set; }
        public DateTimeOffset CreatedAt { get; set; }
        public string SentFrom { get; set; }

        public CorrelationInfo()
        {
            // Guid.Empty marks a record with no real correlation, which is what CorrelationManager
            // lookups return when they find nothing.
            CorrelationId = Guid.Empty;
            CreatedAt = DateTimeOffset.Now;
            SentFrom = string.Empty;
        }

        public CorrelationInfo(Guid correlationId)
        {
            CorrelationId = correlationId;
            CreatedAt = DateTimeOffset.Now;
            SentFrom = string.Empty;
        }

        public CorrelationInfo(Guid correlationId, string sentFrom)
        {
            CorrelationId = correlationId;
            CreatedAt = DateTimeOffset.Now;
            SentFrom = sentFrom;
        }

        /// <summary>
        /// The only overload that keeps a CreatedAt given by the caller, so a copied record keeps
        /// its original time.
        /// </summary>
        public CorrelationInfo(Guid correlationId, DateTimeOffset createdAt, string sentFrom)
        {
            CorrelationId = correlationId;
            CreatedAt = createdAt;
            SentFrom = sentFrom;
        }

        public void SetSentFrom(string sentFrom)
        {
            SentFrom = sentFrom;
        }
    }
}
