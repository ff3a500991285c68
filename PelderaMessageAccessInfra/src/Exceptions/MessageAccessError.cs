/*
 * Error categories; Unspecified is first, so it is the default value.
 */
namespace Peldera.MessageAccessInfra.Exceptions;

public enum MessageAccessError
{
    Unspecified,
    MissingAdditionalInformation,
    ConfigurationError,
        InvalidPath
}
