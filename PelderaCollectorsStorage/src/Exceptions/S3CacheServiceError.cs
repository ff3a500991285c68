/*
 * Lists kinds of cache failure by operation; the zero default value is Unspecified.
 */
namespace Peldera.Collectors.Storage.Exceptions;

public enum S3CacheServiceError {
	Unspecified = 0,
	GetError,
	SetError,
	DeleteError
}
