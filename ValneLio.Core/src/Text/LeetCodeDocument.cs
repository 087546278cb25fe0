/*
 * Immutable record grouping a title, a status and an ordered list of blocks.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValneLio.Core.Text;

public sealed record LeetCodeDocument(
    string Title,
    string Status,
    IReadOnlyList<LeetCodeBlock> Blocks);
