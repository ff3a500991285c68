namespace Peldera.Collectors.Storage.Abstractions
{
    /// <summary>
    /// The HTTP verb a presigned link is made for.
    /// </summary>
    public enum LinkType
    {
        Download = 0,
        Upload = 1
    }
}
