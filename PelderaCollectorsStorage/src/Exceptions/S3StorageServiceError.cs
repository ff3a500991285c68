/*
 * Lists kinds of storage failure by step or state; zero, the default enum value, is Unspecified.
 */
namespace Peldera.Collectors.Storage.Exceptions;

public enum S3StorageServiceError {
	Unspecified = 0,
	AmazonS3Error,
	CreateS3ClientError,
	GetObjectError,
	UploadObjectError,
	GenerateLinkError,
	DeleteObjectError,
	BucketError,
	InvalidObjectState,
}
