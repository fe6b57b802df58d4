/*
 * Holds the counters and outputs of one scan: object-type tallies, locked-layer and block skip
 * counts, the extracted text items, translation units and ruling lines. The constructor creates
 * every dictionary and list up front, so callers can increment and add without null checks.
 * GetBlockSkipSummary passes three of the block skip counters to
 * BlockDefinitionScanPolicy.BuildSkipSummary to produce user-facing text.
 */
using System;
using System.Collections.Generic;
using Drarazo.Core.Models;
using Drarazo.Core.Models.Contracts;
using Drarazo.GstarCAD.Legacy;
using GdbObjectId = Gssoft.Gscad.DatabaseServices.ObjectId;

namespace Drarazo.Core.Models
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
        /// Returns an empty string when both the reference and unknown counts are zero. With
        /// references 3, definitions 1 and unknown 0, only the dynamic-block sentence is produced.
        /// </summary>
        public string GetBlockSkipSummary()
        {
            return BlockDefinitionScanPolicy.BuildSkipSummary(
                DynamicBlockSkippedReferenceCount,
                DynamicBlockSkippedDefinitionCount,
                UnknownBlockSkippedReferenceCount);
        }
        /// <summary>
        /// Initialised inline rather than in the constructor. As a set, it records each definition
        /// id once, however many references point to it.
        /// </summary>
        internal HashSet<GdbObjectId> DynamicBlockSkippedDefinitionIds = new HashSet<GdbObjectId>();
        public Dictionary<string, int> DynamicBlockSkippedNames { get; set; }
        public List<TextItem> ExtractedItems { get; set; }
        public List<TranslationUnit> TranslationUnits { get; set; }
        public List<RulingLine> RulingLines { get; set; }

        public ScanExtractionResult()
        {
            // Case-insensitive keys mean names differing only in case, such as "Text" and "TEXT",
            // share a single count.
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
