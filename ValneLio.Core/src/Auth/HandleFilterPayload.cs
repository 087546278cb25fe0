/*
 * Immutable record of filter settings: integers M and K plus string fields.
 */
namespace ValneLio.Core.Auth;

public sealed record HandleFilterPayload(string Version, int M, int K, string Hash, string Seed, string Bits);
