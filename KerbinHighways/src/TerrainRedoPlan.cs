/*
 * Runs the supplied definition lookup and preview for every road and returns the prepared sections
 * keyed by road state. Roads with no definition and no applied terrain are skipped, as are roads
 * whose definition Earthworks.CanApply rejects, so neither appears in the result. Any other road
 * whose preview yields nothing throws.
 */
using System;
using System.Collections.Generic;

namespace KerbinHighways;

// Redo is transactional: prepare every geometry source before either caller removes existing terrain.
// A missing definition for applied terrain or an unavailable placed model throws before anything is removed.
internal static class TerrainRedoPlan {
    internal static Dictionary<RoadState, List<EarthSegment>> Build(IEnumerable<RoadState> roads,
        Func<RoadState, RoadDefinition> definition, Func<RoadState, RoadDefinition, List<EarthSegment>> preview) {
        var prepared = new Dictionary<RoadState, List<EarthSegment>>();
        foreach (RoadState state in roads) {
            RoadDefinition current = definition(state);
            if (current == null) {
                if (state.Applied.Count > 0) throw new InvalidOperationException("Cannot redo terrain: missing definition for " + state.Definition + ". Existing terrain has not been removed.");
                continue;
            }
            // Such roads get no entry, so a caller reading the result must allow for missing keys.
            if (!Earthworks.CanApply(current)) continue;
            List<EarthSegment> sections = preview(state, current);
            if (sections == null || sections.Count == 0) throw new InvalidOperationException("Cannot redo terrain for " + state.Definition + ": its placed model is unavailable. Load the road and retry; existing terrain has not been removed.");
            // Dictionary.Add throws if the same road state appears twice in the input.
            prepared.Add(state, sections);
        }
        return prepared;
    }
}
