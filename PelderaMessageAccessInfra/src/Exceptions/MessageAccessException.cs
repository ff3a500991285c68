/*
 * An exception that carries a MessageAccessError code alongside the usual message and inner
 * exception. Constructors that take no code set it to Unspecified, and the code cannot be changed
 * from outside the class after construction.
 */
namespace Peldera.MessageAccessInfra.Exceptions
{
    public sealed class MessageAccessException : Exception
    {
        public MessageAccessError ErrorCode { get; private set; }

        public MessageAccessException() : base()
        {
            ErrorCode = MessageAccessError.Unspecified;
        }

        public MessageAccessException(string message) : base(message)
        {
            ErrorCode = MessageAccessError.Unspecified;
        }

        public MessageAccessException(string message, Exception innerException) 
            : base(message, innerException)
        {
            ErrorCode = MessageAccessError.Unspecified;
        }

        /// <summary>
        /// Uses the base default message, so only the code describes the failure.
        /// </summary>
        public MessageAccessException(MessageAccessError error)
        {
            ErrorCode = error;
        }
        
        public MessageAccessException(MessageAccessError error, string message) 
            : base(message)
        {
            ErrorCode = error;
        }

        public MessageAccessException(MessageAccessError error, string message, Exception innerException) 
            : base(message, innerException)
        {
            ErrorCode = error;
        }
    }
}
