// Stand-in for DormeVia.Storage.Abstractions (not served by any registry): the storage client
// contract, with no members because its callers here only resolve it.
namespace DormeVia.Storage.Abstractions
{
    public interface IStorageClient
    {
    }
}
