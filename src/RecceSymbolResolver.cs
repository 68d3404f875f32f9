/*
 * Turns a note's JSON into the list of symbol definitions to draw. Each key is looked up in three
 * sources: the local profile dictionary, the snapshots stored on the note under symbolSnapshots,
 * and the packet dictionary. Both public methods collect keys from the note and pass each one to
 * AddResolvedSymbol or AddResolvedKnownSymbol. Those skip keys already covered by a collected
 * symbol, and they prefer a profile, snapshot or packet match with a drawing, in that order, over
 * any match without one. Profile and packet alias lookups accept only a single match, so an
 * ambiguous key falls through to the next source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace RecceNotesPcViewerEditor;

internal sealed class RecceSymbolResolver
{
    /// <summary>
    /// Keyed lookups go only to _packetSymbols; profile symbols are searched by value through their
    /// id and aliases, so this dictionary's keys are never consulted.
    /// </summary>
    private readonly IReadOnlyDictionary<string, RecceSymbolDefinition> _profileSymbols;
    private readonly IReadOnlyDictionary<string, RecceSymbolDefinition> _packetSymbols;

    public RecceSymbolResolver(
        IReadOnlyDictionary<string, RecceSymbolDefinition> profileSymbols,
        IReadOnlyDictionary<string, RecceSymbolDefinition> packetSymbols)
    {
        _profileSymbols = profileSymbols;
        _packetSymbols = packetSymbols;
    }

    /// <summary>
    /// Starts from the note's explicit symbol ids and snapshots. Only when none of those has a
    /// drawing does it add symbols for manualSuffix and for each segment object; keys with no match
    /// become placeholder definitions built from the key itself.
    /// </summary>
    public IReadOnlyList<RecceSymbolDefinition> ResolveForDisplay(JsonObject noteJson)
    {
        var symbols = new List<RecceSymbolDefinition>();
        AddBaseNoteSymbols(noteJson, symbols);

        var hasDrawingSymbol = symbols.Any(s => s.HasDrawing);
        if (!hasDrawingSymbol)
        {
            AddResolvedSymbol(noteJson, symbols, JsonNodeValueService.GetString(noteJson, "manualSuffix"));
            if (noteJson["segments"] is JsonArray segments)
            {
                foreach (var segment in segments.OfType<JsonObject>())
                {
                    // A segment's key comes from value, with the text and suffix lookups passed as
                    // the defaults of the nested GetString calls.
                    AddResolvedSymbol(
                        noteJson,
                        symbols,
                        JsonNodeValueService.GetString(segment, "value", JsonNodeValueService.GetString(segment, "text", JsonNodeValueService.GetString(segment, "suffix"))));
                }
            }
        }

        return symbols;
    }

    /// <summary>
    /// Annotation 1 with blank text stands for the note itself: a structural symbol replaces
    /// everything, and without one the base note symbols are used. Every other case resolves only
    /// the trimmed text and adds nothing on no match, so blank text on another index yields an
    /// empty list.
    /// </summary>
    public IReadOnlyList<RecceSymbolDefinition> ResolveForAnnotation(JsonObject noteJson, int annotationIndex, string annotationText)
    {
        var symbols = new List<RecceSymbolDefinition>();
        annotationText = (annotationText ?? string.Empty).Trim();

        if (annotationIndex == 1 && string.IsNullOrWhiteSpace(annotationText))
        {
            var structuralSymbol = RecceStructuralNoteSymbolService.Resolve(noteJson);
            if (structuralSymbol != null)
            {
                symbols.Add(structuralSymbol);
                return symbols;
            }

            AddBaseNoteSymbols(noteJson, symbols);
            return symbols;
        }

        AddResolvedKnownSymbol(noteJson, symbols, annotationText);
        return symbols;
    }

    /// <summary>
    /// Ids from symbolIds come first and then every snapshot id, so a snapshot already covered by a
    /// listed id is dropped by the duplicate check. Null array entries become empty strings and are
    /// skipped.
    /// </summary>
    private void AddBaseNoteSymbols(JsonObject noteJson, List<RecceSymbolDefinition> symbols)
    {
        if (noteJson["symbolIds"] is JsonArray symbolIds)
        {
            foreach (var symbolIdNode in symbolIds)
            {
                AddResolvedSymbol(noteJson, symbols, symbolIdNode?.ToString() ?? string.Empty);
            }
        }

        foreach (var snapshot in GetNoteSymbolSnapshots(noteJson).Values)
        {
            AddResolvedSymbol(noteJson, symbols, snapshot.Id);
        }
    }

    /// <summary>
    /// Rebuilt from the JSON on each call. Ids compare case-insensitively, and a later snapshot
    /// with the same id replaces an earlier one; non-object entries, failed parses and blank ids
    /// are left out.
    /// </summary>
    private Dictionary<string, RecceSymbolDefinition> GetNoteSymbolSnapshots(JsonObject noteJson)
    {
        var snapshots = new Dictionary<string, RecceSymbolDefinition>(StringComparer.OrdinalIgnoreCase);
        if (noteJson["symbolSnapshots"] is not JsonArray snapshotArray)
        {
            return snapshots;
        }

        foreach (var jsonSymbol in snapshotArray.OfType<JsonObject>())
        {
            var symbol = RecceSymbolDefinition.FromJsonSymbol(jsonSymbol);
            if (symbol != null && !string.IsNullOrWhiteSpace(symbol.Id))
            {
                snapshots[symbol.Id] = symbol;
            }
        }

        return snapshots;
    }

    /// <summary>
    /// Same selection as AddResolvedSymbol but without the placeholder, so a key found in no source
    /// adds nothing.
    /// </summary>
    private void AddResolvedKnownSymbol(JsonObject noteJson, List<RecceSymbolDefinition> symbols, string id)
    {
        id = (id ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(id) || symbols.Any(s => SymbolMatchesKeyOrAlias(s, id)))
        {
            return;
        }

        var snapshots = GetNoteSymbolSnapshots(noteJson);
        var profileSymbol = ResolveProfileSymbolByKeyOrAlias(id);
        snapshots.TryGetValue(id, out var snapshotSymbol);
        var packetSymbol = ResolvePacketSymbolForScopedFallback(id, profileSymbol, snapshotSymbol);

        var symbol = (profileSymbol != null && profileSymbol.HasDrawing ? profileSymbol : null)
                     ?? (snapshotSymbol != null && snapshotSymbol.HasDrawing ? snapshotSymbol : null)
                     ?? (packetSymbol != null && packetSymbol.HasDrawing ? packetSymbol : null)
                     ?? profileSymbol
                     ?? snapshotSymbol
                     ?? packetSymbol;

        if (symbol != null)
        {
            symbols.Add(symbol);
        }
    }

    private void AddResolvedSymbol(JsonObject noteJson, List<RecceSymbolDefinition> symbols, string id)
    {
        id = (id ?? string.Empty).Trim();
        // The key is compared with the id, abbreviation, name, fallback text and display label of
        // every symbol already collected, so an alias of an earlier symbol is not added twice.
        if (string.IsNullOrWhiteSpace(id) || symbols.Any(s => SymbolMatchesKeyOrAlias(s, id)))
        {
            return;
        }

        var snapshots = GetNoteSymbolSnapshots(noteJson);

        var profileSymbol = ResolveProfileSymbolByKeyOrAlias(id);
        snapshots.TryGetValue(id, out var snapshotSymbol);
        var packetSymbol = ResolvePacketSymbolForScopedFallback(id, profileSymbol, snapshotSymbol);

        // Example: a profile match without a drawing and a packet match with one yields the packet
        // symbol; if no match has a drawing, the profile match wins over snapshot and packet.
        var symbol = (profileSymbol != null && profileSymbol.HasDrawing ? profileSymbol : null)
                     ?? (snapshotSymbol != null && snapshotSymbol.HasDrawing ? snapshotSymbol : null)
                     ?? (packetSymbol != null && packetSymbol.HasDrawing ? packetSymbol : null)
                     ?? profileSymbol
                     ?? snapshotSymbol
                     ?? packetSymbol
                     ?? new RecceSymbolDefinition(id, id, id, id, string.Empty);
        symbols.Add(symbol);
    }

    private RecceSymbolDefinition? ResolveProfileSymbolByKeyOrAlias(string key)
    {
        return ResolveSymbolByKeyOrAlias(_profileSymbols.Values, key);
    }

    /// <summary>
    /// Order: the raw key as a packet dictionary key, then the profile symbol's id, then a single
    /// packet symbol matching the profile symbol by id, abbreviation or name. When a profile symbol
    /// exists the search stops there; only without one are the snapshot id and then an unambiguous
    /// alias match tried.
    /// </summary>
    private RecceSymbolDefinition? ResolvePacketSymbolForScopedFallback(
        string key,
        RecceSymbolDefinition? profileSymbol,
        RecceSymbolDefinition? snapshotSymbol)
    {
        key = (key ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        if (_packetSymbols.TryGetValue(key, out var directPacketSymbol))
        {
            return directPacketSymbol;
        }

        if (profileSymbol != null)
        {
            if (!string.IsNullOrWhiteSpace(profileSymbol.Id)
                && _packetSymbols.TryGetValue(profileSymbol.Id, out var packetProfileSymbol))
            {
                return packetProfileSymbol;
            }

            return ResolvePacketSymbolMatchingProfileSymbol(profileSymbol);
        }

        if (snapshotSymbol != null
            && !string.IsNullOrWhiteSpace(snapshotSymbol.Id)
            && _packetSymbols.TryGetValue(snapshotSymbol.Id, out var packetSnapshotSymbol))
        {
            return packetSnapshotSymbol;
        }

        return ResolvePacketSymbolByKeyOrAliasUnambiguous(key);
    }

    private RecceSymbolDefinition? ResolvePacketSymbolMatchingProfileSymbol(RecceSymbolDefinition profileSymbol)
    {
        // Take(2) is enough to tell one match from several; two or more count as no match instead
        // of an arbitrary pick.
        var matches = _packetSymbols.Values
            .Where(packetSymbol =>
                SymbolsMatch(profileSymbol, packetSymbol))
            .Take(2)
            .ToList();

        return matches.Count == 1 ? matches[0] : null;
    }

    private RecceSymbolDefinition? ResolvePacketSymbolByKeyOrAliasUnambiguous(string key)
    {
        key = (key ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        var matches = _packetSymbols.Values
            .Where(symbol => SymbolMatchesKeyOrAlias(symbol, key))
            .Take(2)
            .ToList();

        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Example: a key matching the abbreviation of two profile symbols logs a warning and returns
    /// null, so the callers fall back to the snapshot or packet sources.
    /// </summary>
    private static RecceSymbolDefinition? ResolveSymbolByKeyOrAlias(IEnumerable<RecceSymbolDefinition> symbols, string key)
    {
        key = (key ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        var matches = symbols
            .Where(symbol => SymbolMatchesKeyOrAlias(symbol, key))
            .Take(2)
            .ToList();

        if (matches.Count > 1)
        {
            RecceDiagnosticsService.LogWarning("Symbol resolution", "Conflito no perfil local; usado fallback de origem.");
        }

        return matches.Count == 1 ? matches[0] : null;
    }

    /// <summary>
    /// Blank keys never match; the five fields are compared ordinally, ignoring case, against the
    /// trimmed key.
    /// </summary>
    private static bool SymbolMatchesKeyOrAlias(RecceSymbolDefinition symbol, string key)
    {
        key = (key ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        return symbol.Id.Equals(key, StringComparison.OrdinalIgnoreCase)
              || symbol.Abbreviation.Equals(key, StringComparison.OrdinalIgnoreCase)
              || symbol.Name.Equals(key, StringComparison.OrdinalIgnoreCase)
              || symbol.FallbackText.Equals(key, StringComparison.OrdinalIgnoreCase)
              || symbol.DisplayLabel.Equals(key, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the left symbol's fields are checked for blankness, so a blank left id never matches,
    /// while each comparison ignores case.
    /// </summary>
    private static bool SymbolsMatch(RecceSymbolDefinition left, RecceSymbolDefinition right)
    {
        return (!string.IsNullOrWhiteSpace(left.Id) && left.Id.Equals(right.Id, StringComparison.OrdinalIgnoreCase))
               || (!string.IsNullOrWhiteSpace(left.Abbreviation) && left.Abbreviation.Equals(right.Abbreviation, StringComparison.OrdinalIgnoreCase))
               || (!string.IsNullOrWhiteSpace(left.Name) && left.Name.Equals(right.Name, StringComparison.OrdinalIgnoreCase));
    }
}
