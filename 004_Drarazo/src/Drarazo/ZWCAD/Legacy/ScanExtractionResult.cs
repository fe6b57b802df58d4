/*
 * Collects the outcome of one drawing scan: per-type object counts, locked-layer and block skip
 * tallies, and the extracted text items, translation units and ruling lines. All dictionaries
 * compare keys case-insensitively, so type, layer or block names that differ only in case share
 * one count.
 */
using Drarazo.Core.Models;
using Drarazo.Core.Models.Contracts;
using System;
using System.Collections.Generic;

namespace Drarazo.ZWCAD.Legacy
{
    public class ScanExtractionResult
    {
        public int TotalScannedObjects { get; set; }

        public int UnsupportedObjectsCount { get; set; }

        public Dictionary<string, int> ScannedObjectTypeCounts { get; set; }

        public Dictionary<string, int> UnsupportedObjectTypeCounts { get; set; }

        public int LockedLayerSkippedCount { get; set; }

        public Dictionary<string, int> LockedLayerNames { get; set; }

        public int DynamicBlockSkippedDefinitionCount { get; set; }

        public int DynamicBlockSkippedReferenceCount { get; set; }

        public int SharedDynamicSkippedReferenceCount { get; set; }

        public int UnknownBlockSkippedReferenceCount { get; set; }

        /// <summary>
        /// Passes references, definitions and unknown in the order BuildSkipSummary expects.
        /// SharedDynamicSkippedReferenceCount is not part of this summary.
        /// </summary>
        public string GetBlockSkipSummary()
        {
            return BlockDefinitionScanPolicy.BuildSkipSummary(
                DynamicBlockSkippedReferenceCount,
                DynamicBlockSkippedDefinitionCount,
                UnknownBlockSkippedReferenceCount);
        }

        public Dictionary<string, int> DynamicBlockSkippedNames { get; set; }

        /// <summary>
        /// The set keeps each skipped definition id once, so the same definition met through
        /// several references can be recognised as already handled.
        /// </summary>
        internal HashSet<ZwSoft.ZwCAD.DatabaseServices.ObjectId> DynamicBlockSkippedDefinitionIds =
            new HashSet<ZwSoft.ZwCAD.DatabaseServices.ObjectId>();

        public List<TextItem> ExtractedItems { get; set; }

        public List<TranslationUnit> TranslationUnits { get; set; }

        public List<RulingLine> RulingLines { get; set; }

        /// <summary>
        /// Every collection starts empty and non-null, so callers can add to them directly.
        /// Counters start at zero.
        /// </summary>
        public ScanExtractionResult()
        {
            ScannedObjectTypeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            UnsupportedObjectTypeCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            LockedLayerNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            DynamicBlockSkippedNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            ExtractedItems = new List<TextItem>();
            TranslationUnits = new List<TranslationUnit>();
            RulingLines = new List<RulingLine>();
        }
    }
}
