/*
 * Holds one exhibit's display and diagnostic state, and formats it into the multi-line text that
 * the diagnostic filter's detail panel shows for a selected record.
 */
using System;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom
{
    public sealed class DevRoomExhibitPresentation : MonoBehaviour
    {
        public string DisplayName = "";
        public string PrimaryDisposition = "";
        public string ExactBlocker = "";
        public string ExpectedNextValidation = "";
        public string SourceRecordIdentity = "";
        public string PreviewSource = "";
        public string SemanticInterpretation = "";
        public string AuthorityDisposition = "";
        public string PrimaryDiagnosticReason = "";
        /// <summary>
        /// Read by the diagnostic filter: a record matches a filter when the filter equals
        /// PrimaryDiagnosticReason or appears in this array.
        /// </summary>
        public string[] SecondaryDiagnosticReasons = Array.Empty<string>();
        public string SemanticConfidence = "UNVERIFIED";
        public string DecoderState = "";
        public string UnityReadyState = "";
        public string RuntimeBehaviorState = "";
        public string RenderState = "";
        /// <summary>
        /// The value "NONE" means there is no preview. BuildFocusedDetail reports any other value
        /// as an available preview.
        /// </summary>
        public string PreviewAuthority = "NONE";
        public bool PreviewIsSourceSafe;
        public bool EligibleForCanonicalPromotion;
        public int Width;
        public int Height;
        public UnityEngine.Renderer PreviewRenderer;
        public TextMesh IdentityLabel;
        public TextMesh StatusLabel;

        /// <summary>
        /// Lines are joined with newlines in a fixed order. The identity lines read a
        /// DevRoomStableIdentity on the same object; without one, their labels are followed by
        /// nothing. An empty secondary list prints "NONE".
        /// </summary>
        public string BuildFocusedDetail() => string.Join("\n",
            "STABLE ASSET ID: " + GetComponent<DevRoomStableIdentity>()?.AssetId,
            "STABLE EXHIBIT ID: " + GetComponent<DevRoomStableIdentity>()?.ExhibitId,
            "LEAF / GROUP: " + GetComponent<DevRoomStableIdentity>()?.FamilyId + " / " + GetComponent<DevRoomStableIdentity>()?.ParentGroupId,
            "PRIMARY REASON: " + PrimaryDiagnosticReason,
            "SECONDARY: " + (SecondaryDiagnosticReasons.Length == 0 ? "NONE" : string.Join(", ", SecondaryDiagnosticReasons)),
            "SOURCE RECORD: " + SourceRecordIdentity,
            "INTERPRETATION: " + SemanticInterpretation,
            "SEMANTIC CONFIDENCE: " + SemanticConfidence,
            "DECODER: " + DecoderState + "  |  UNITY-READY: " + UnityReadyState,
            "RUNTIME: " + RuntimeBehaviorState + "  |  RENDER: " + RenderState,
            "PREVIEW AVAILABLE: " + (PreviewAuthority == "NONE" ? "NO" : "YES"),
            "PREVIEW AUTHORITY: " + PreviewAuthority,
            "CANONICAL PROMOTION ELIGIBLE: NO",
            "EXACT BLOCKER: " + ExactBlocker,
            "NEXT VALIDATION: " + ExpectedNextValidation);
    }
}
