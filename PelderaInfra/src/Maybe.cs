/*
 * Provides an optional-value struct and helpers that build it from a nullable value or from the
 * first element of a sequence. Callers test HasValue or branch with Case rather than reading
 * Value, which throws when there is nothing.
 */
using System;
using System.Collections.Generic;

namespace Peldera.Infra;

/// <summary>
/// An optional value: Set holds one, None holds none, and Value throws when there is none.
/// </summary>
public readonly struct Maybe<T>
{
    private readonly T _value;

    private Maybe(T value)
    {
        _value = value;
        HasValue = true;
    }

    /// <summary>
    /// The default struct leaves HasValue false, so None and an uninitialized Maybe are the same
    /// value.
    /// </summary>
    public static Maybe<T> None => default;

    public bool HasValue { get; }

    public T Value => HasValue ? _value : throw new InvalidOperationException($"{nameof(Maybe<T>)} has no value");

    public static Maybe<T> Set(T value) => new(value);

    public TResult Case<TResult>(Func<T, TResult> some, Func<TResult> none) => HasValue ? some(_value) : none();
}

public static class MaybeExtensions
{
    public static Maybe<T> ToMaybe<T>(this T? value) => value is null ? Maybe<T>.None : Maybe<T>.Set(value);

    public static Maybe<T> FirstOrNone<T>(this IEnumerable<T> source)
    {
        // Returns on the first element even when it is null, which gives Set(null) and not None;
        // only an empty sequence gives None.
        foreach (var item in source)
            return Maybe<T>.Set(item);

        return Maybe<T>.None;
    }
}
