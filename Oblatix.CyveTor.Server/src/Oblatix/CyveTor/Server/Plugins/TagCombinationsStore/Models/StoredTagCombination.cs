/*
 * Immutable record pairing a list of tags with free-text notes and custom data.
 */
namespace Oblatix.CyveTor.Server.Plugins.TagCombinationsStore.Models;

public record StoredTagCombination(
    IReadOnlyList<string> Tags,
    string Notes,
    string CustomData);
