/*
 * Pairs one COM path (InwOaPath3) with the identity, fragment, token and ordinal data tied to it
 * and two reason strings. Its text fields start empty and NodeTokens starts as an empty array,
 * never null.
 */
using System;
using System.Collections.Generic;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace DWGExporter
{
    internal sealed class IfcPathContext
    {
        public InwOaPath3 Path { get; set; }
        public string PathIdentity { get; set; } = string.Empty;
        public string FragmentSignature { get; set; } = string.Empty;
        public int FragmentCount { get; set; }
        public IReadOnlyList<string> NodeTokens { get; set; } = Array.Empty<string>();
        public int PathOrdinal { get; set; }
        public string MatchReason { get; set; } = string.Empty;
        public string ResolutionSource { get; set; } = string.Empty;
    }
}
