/*
 * Carries a payload either as a storage path under the FileLocation key or as JSON of an object
 * under the Object key, with ObjectLocation telling which. Targets limits which receivers the
 * message is meant for, compared without regard to case, and CorrelationInfo travels with it.
 */
using Newtonsoft.Json;

namespace Peldera.MessageAccessInfra.Core
{
    public sealed class Message
    {
        public Guid                              Id                 { get; set; }
        public Dictionary<string, string>? MessageInformation { get; set; }
        public MessageObjectLocation      ObjectLocation     { get; set; }
        public MessageType                Type               { get; set; }
        /// <summary>
        /// An empty list means the message is valid for every target.
        /// </summary>
        public IList<string>              Targets            { get; set; } = new List<string>();
        public CorrelationInfo?           CorrelationInfo    { get; set; }

        private const string FileLocationKey = "FileLocation";
        private const string ObjectKey       = "Object";

        /// <summary>
        /// Leaves MessageInformation null and both enums at their first values, Bucket and Regular,
        /// so GetStoragePath on such a message throws.
        /// </summary>
        public Message()
        {
        }

        public Message(Guid   id,
                       string storagePath,
                       MessageObjectLocation messageObjectLocation)
        {
            Id        = id;
            ObjectLocation = messageObjectLocation;
            Type      = MessageType.Regular;
            MessageInformation = new()
                               {
                                   {FileLocationKey, storagePath}
                               };
        }

        public Message(Guid   id,
                       string storagePath,
                       MessageObjectLocation messageObjectLocation,
                       CorrelationInfo       correlationInfo)
            : this(id, storagePath, messageObjectLocation)
        {
            CorrelationInfo = correlationInfo;
        }

        public Message(Guid id,
                       object objectToSerialize)
        {
            Id        = id;
            ObjectLocation = MessageObjectLocation.Message;
            Type      = MessageType.Regular;
            // The object is serialized here, so later changes to it do not reach the message.
            MessageInformation = new()
                               {
                                   {
                                       ObjectKey, JsonConvert.SerializeObject(objectToSerialize)
                                   }
                               };
        }

        public Message(Guid   id,
                       object objectToSerialize,
                       CorrelationInfo       correlationInfo)
            : this(id, objectToSerialize)
        {
            CorrelationInfo = correlationInfo;
        }

        /// <summary>
        /// Example: with Targets empty any target passes; with Targets holding "Billing", "billing"
        /// passes and "Audit" does not.
        /// </summary>
        public bool IsValidTarget(string target) =>
            !Targets.Any() || Targets.Any(s =>
                                              s.Equals(target, StringComparison.OrdinalIgnoreCase));

        public void AddTarget(string target)
        {
            // Skips a target already present in another casing, keeping the list free of
            // case-insensitive duplicates.
            if (!Targets.Any(s => s.Equals(target, StringComparison.OrdinalIgnoreCase)))
                Targets.Add(target);
        }

        /// <summary>
        /// Returns null unless ObjectLocation is Bucket; for a Bucket message the dictionary must
        /// exist and hold FileLocation, or the access throws.
        /// </summary>
        public string? GetStoragePath() =>
            ObjectLocation != MessageObjectLocation.Bucket ? null : MessageInformation![FileLocationKey];

        /// <summary>
        /// Same rule for inline payloads and the Object key.
        /// </summary>
        public string? GetObjectFromMessage() =>
            ObjectLocation != MessageObjectLocation.Message ? null : MessageInformation![ObjectKey];
    }
}
