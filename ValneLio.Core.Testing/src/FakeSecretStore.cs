/*
 * Holds secrets in a per-instance dictionary, so each new store starts empty and nothing outlives
 * it.
 */
using ValneLio.Core.Platform;

namespace ValneLio.Core.Testing.Fakes;

/// <summary>An in-memory <see cref="ISecretStore"/> for tests.</summary>
public sealed class FakeSecretStore : ISecretStore
{
    private readonly Dictionary<string, string> _values = new();

    /// <summary>
    /// An absent key reads as null.
    /// </summary>
    public string? Read(string key) => _values.GetValueOrDefault(key);

    /// <summary>
    /// Writing an existing key overwrites it.
    /// </summary>
    public void Write(string key, string value) => _values[key] = value;

    /// <summary>
    /// Deleting an absent key does nothing.
    /// </summary>
    public void Delete(string key) => _values.Remove(key);
}
