/*
 * Hands out clients of type T; registered for IAmazonS3 with ClientFactory.
 */
namespace Peldera.Collectors.Storage.Abstractions
{
    public interface IClientFactory<out T>
    {
        T CreateClient();
    }
}
