/*
 * Closed set of directory states: the private constructor keeps every subtype nested here, so a
 * switch over Loading, Loaded, NoneEnabled and Unavailable covers them all.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValneLio.Core.Auth;

/// <summary>What the provider directory currently holds, with the texts shown for each state.</summary>
public abstract record ProviderDirectoryState
{
    public const string LoadingText = "Loading login providers…";
    public const string NoneEnabledText = "No login providers are switched on yet. Check again in a moment.";
    public const string UnavailableText = "Login providers are temporarily unavailable.";

    private ProviderDirectoryState()
    {
    }

    public sealed record Loading : ProviderDirectoryState;

    public sealed record Loaded(
        IReadOnlyList<AuthProvider> Providers,
        SignupMode SignupMode) : ProviderDirectoryState
    {
        /// <summary>
        /// Compares providers element by element, because default record equality would compare
        /// list references and report every freshly copied array as a change.
        /// </summary>
        public bool Equals(Loaded? other) =>
            other is not null && SignupMode == other.SignupMode && Providers.SequenceEqual(other.Providers);

        public override int GetHashCode() => System.HashCode.Combine(SignupMode, Providers.Count);
    }

    public sealed record NoneEnabled : ProviderDirectoryState;
    public sealed record Unavailable : ProviderDirectoryState;
}
