using System.Globalization;

namespace Axiom.NN;

/// <summary>
/// A module's kind and construction values, enough for <see cref="ModuleRegistry"/> to build it again.
/// </summary>
public sealed class ModuleSpec
{
    /// <summary>Describes a module of <paramref name="kind"/> built from <paramref name="values"/>.</summary>
    /// <param name="kind">The registered kind, the module's type name.</param>
    /// <param name="values">The construction values by key.</param>
    /// <param name="children">The specs of nested modules by name, if the kind has any.</param>
    public ModuleSpec(string kind, IReadOnlyDictionary<string, object> values, IReadOnlyDictionary<string, ModuleSpec>? children = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(kind);
        ArgumentNullException.ThrowIfNull(values);
        Kind = kind;
        Values = values;
        Children = children;
    }

    /// <summary>Gets the registered kind.</summary>
    public string Kind { get; }

    /// <summary>Gets the construction values by key.</summary>
    public IReadOnlyDictionary<string, object> Values { get; }

    /// <summary>Gets the specs of nested modules by name, or <see langword="null"/>.</summary>
    public IReadOnlyDictionary<string, ModuleSpec>? Children { get; }

    /// <summary>Reads the value under <paramref name="key"/> as <typeparamref name="T"/>.</summary>
    /// <exception cref="KeyNotFoundException">The spec holds no value under <paramref name="key"/>.</exception>
    /// <exception cref="InvalidCastException">The value does not convert to <typeparamref name="T"/>.</exception>
    public T Get<T>(string key)
    {
        ArgumentNullException.ThrowIfNull(key);
        if (!Values.TryGetValue(key, out object? value))
        {
            throw new KeyNotFoundException($"ModuleSpec of kind '{Kind}' has no value '{key}'.");
        }

        return Convert<T>(key, value);
    }

    /// <summary>Reads the value under <paramref name="key"/>, or <paramref name="defaultValue"/> when it is absent.</summary>
    /// <exception cref="InvalidCastException">The value does not convert to <typeparamref name="T"/>.</exception>
    public T Get<T>(string key, T defaultValue)
    {
        ArgumentNullException.ThrowIfNull(key);
        return Values.TryGetValue(key, out object? value) ? Convert<T>(key, value) : defaultValue;
    }

    private T Convert<T>(string key, object value)
    {
        if (value is T typed)
        {
            return typed;
        }

        // Integers are written as long, and a reader asks for int: numbers convert between
        // their types (with an overflow check) rather than needing the exact boxed type.
        if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(T)))
        {
            return (T)System.Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        throw new InvalidCastException(
            $"ModuleSpec of kind '{Kind}' holds a {value.GetType().Name} under '{key}', not a {typeof(T).Name}.");
    }
}
