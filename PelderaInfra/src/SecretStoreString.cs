/*
 * Wraps an already resolved secret; converting it to string or calling ToString yields the raw
 * value.
 */
namespace Peldera.Infra;

public sealed class SecretStoreString
{
    private string Value { get; }

    public SecretStoreString(string resolvedSecret)
    {
        Value = resolvedSecret;
    }

    public static implicit operator string(SecretStoreString secretStoreString) =>
        secretStoreString.Value;

    public override string ToString() => Value;
}
