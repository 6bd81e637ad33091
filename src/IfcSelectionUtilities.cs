/*
 * Turns Navisworks model items and their COM selection paths into the names and identity strings
 * the exporter uses to label, key and scope parts. Names come from property categories, falling
 * back one level to the parent. Item identities come from the instance GUID, the instance hash and
 * the tree path. Path contexts are built from a COM path's nodes and fragments, with each COM
 * member read by reflection so that a missing member gives an empty string instead of an
 * exception. TryMatchRootPath then compares node tokens to decide whether a candidate path lies at
 * or under a selected root, and failed COM enumeration is swallowed, leaving partial or empty
 * results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.ComApi;
using Autodesk.Navisworks.Api.Interop.ComApi;

namespace DWGExporter
{
    internal static class IfcSelectionUtilities
    {
        internal static List<ModelItem> GetGeometryBearingDescendants(ModelItem root)
        {
            return root.DescendantsAndSelf.Where(HasOwnedGeometry).ToList();
        }

        /// <summary>
        /// A non-null Geometry with zero fragments and zero primitives gives false without
        /// consulting HasGeometry. Only a null Geometry, or an exception while reading it, falls
        /// through to HasGeometry.
        /// </summary>
        internal static bool HasOwnedGeometry(ModelItem item)
        {
            try
            {
                if (item.Geometry != null)
                {
                    return item.Geometry.FragmentCount > 0 || item.Geometry.PrimitiveCount > 0;
                }
            }
            catch
            {
                // fall back to standard HasGeometry
            }

            return item.HasGeometry;
        }

        /// <summary>
        /// Example: an instance with an empty GUID and hash 42, under "Plant", gives
        /// "guid:none|hash:42|path:Plant / Pipe A".
        /// </summary>
        internal static string GetModelItemIdentity(ModelItem item)
        {
            var fullPath = GetFullTreePath(item);
            var guid = item.InstanceGuid != Guid.Empty ? item.InstanceGuid.ToString("D") : "guid:none";
            return string.Format(CultureInfo.InvariantCulture, "{0}|hash:{1}|path:{2}", guid, item.InstanceHashCode, fullPath);
        }

        /// <summary>
        /// Walks up the parents and then reverses, so the root comes first; Pipe A under Plant
        /// gives "Plant / Pipe A".
        /// </summary>
        internal static string GetFullTreePath(ModelItem mi)
        {
            var parts = new List<string>();
            var current = mi;
            while (current != null)
            {
                parts.Add(current.DisplayName);
                current = current.Parent;
            }
            parts.Reverse();
            return string.Join(" / ", parts);
        }

        /// <summary>
        /// Tries three tiers in order: an exact "Item" category with a "Name" property, then any
        /// name-like property outside material categories, then DisplayName. Where none is found it
        /// returns "(unnamed)". Category and property order decide which match wins.
        /// </summary>
        private static string GetItemDisplayName(ModelItem item)
        {
            if (item.PropertyCategories != null)
            {
                // 1. Look for "Item" property "Name" in the item's own properties
                foreach (var cat in item.PropertyCategories)
                {
                    if (cat.DisplayName.Equals("Item", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var prop in cat.Properties)
                        {
                            if (prop.DisplayName.Equals("Name", StringComparison.OrdinalIgnoreCase))
                            {
                                var name = prop.Value?.ToDisplayString()?.Trim();
                                if (!string.IsNullOrWhiteSpace(name)) 
                                {
                                    return name;
                                }
                            }
                        }
                    }
                }

                // 2. Look at any other category that is not a material and might have a "Name"
                foreach (var cat in item.PropertyCategories)
                {
                    // Any category whose name contains "material" is skipped, so a material's name
                    // is never taken as the part's name.
                    if (cat.DisplayName.IndexOf("material", StringComparison.OrdinalIgnoreCase) >= 0)
                        continue;

                    foreach (var prop in cat.Properties)
                    {
                        if (prop.DisplayName.IndexOf("material", StringComparison.OrdinalIgnoreCase) >= 0)
                            continue;

                        // This is a substring match, so properties such as "Layer Name" or
                        // "Filename" also qualify; the first non-blank value wins.
                        if (prop.DisplayName.IndexOf("name", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            var value = prop.Value?.ToDisplayString()?.Trim();
                            if (!string.IsNullOrWhiteSpace(value))
                            {
                                return value;
                            }
                        }
                    }
                }
            }

            // "(unnamed)" is the marker that GetPreferredName checks for to try the parent.
            return string.IsNullOrWhiteSpace(item.DisplayName) ? "(unnamed)" : item.DisplayName;
        }

        /// <summary>
        /// Goes only one level up, and returns the parent's name even if that name is itself
        /// generic. Example: a leaf named "Solid" under "Pipe A" gives "Pipe A".
        /// </summary>
        internal static string GetPreferredName(ModelItem leaf)
        {
            var displayName = GetItemDisplayName(leaf);
            if (IsGenericGeometryName(displayName) || displayName == "(unnamed)")
            {
                if (leaf.Parent != null)
                {
                    return GetItemDisplayName(leaf.Parent);
                }
            }
            return displayName;
        }

        /// <summary>
        /// Blank names count as generic. Exact words match case-insensitively after trimming, while
        /// "material" or "color" count anywhere in the name, so "Red Color" is generic but "Colour"
        /// is not.
        /// </summary>
        private static bool IsGenericGeometryName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return true;
            }

            var normalizedName = name.Trim();
            return normalizedName.Equals("mesh", StringComparison.OrdinalIgnoreCase) ||
                   normalizedName.Equals("solid", StringComparison.OrdinalIgnoreCase) ||
                   normalizedName.Equals("geometry", StringComparison.OrdinalIgnoreCase) ||
                   normalizedName.Equals("body", StringComparison.OrdinalIgnoreCase) ||
                   normalizedName.IndexOf("material", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   normalizedName.IndexOf("color", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Wraps the item in a one-item collection and converts it to a COM selection. It prefers
        /// HitPaths and falls back to Paths if that call throws. A later failure returns whatever
        /// paths were gathered so far, which may be none.
        /// </summary>
        internal static List<IfcPathContext> GetExactPathContexts(ModelItem item)
        {
            var results = new List<IfcPathContext>();
            try
            {
                var volatileItems = new ModelItemCollection { item };
                var selection = ComApiBridge.ToInwOpSelection(volatileItems);
                IEnumerable paths;
                try
                {
                    dynamic selectionDynamic = selection;
                    paths = (IEnumerable)selectionDynamic.HitPaths();
                }
                catch
                {
                    dynamic selectionDynamic = selection;
                    paths = (IEnumerable)selectionDynamic.Paths();
                }

                foreach (var p in paths)
                {
                    if (p is InwOaPath3 path)
                    {
                        var pathContext = CreatePathContext(path);
                        // Ordinals are 1-based and count only the elements that are InwOaPath3.
                        pathContext.PathOrdinal = results.Count + 1;
                        pathContext.ResolutionSource = "direct-model-item-path";
                        results.Add(pathContext);
                    }
                }
            }
            catch
            {
            }
            return results;
        }

        /// <summary>
        /// Each node becomes a token "name:id:handle". If enumeration throws, the tokens gathered
        /// so far are kept.
        /// </summary>
        internal static IfcPathContext CreatePathContext(InwOaPath3 path)
        {
            var nodeTokens = new List<string>();
            try
            {
                foreach (var n in path.Nodes())
                {
                    if (n is InwOaNode node)
                    {
                        // The object name is escaped so that its colons and pipes cannot be
                        // mistaken for the token's separators.
                        nodeTokens.Add(string.Format(CultureInfo.InvariantCulture, "{0}:{1}:{2}", EscapeKeyPart(node.ObjectName), FormatComValue(TryGetMember(node, "nwID")), FormatComValue(TryGetMember(node, "nwHandle"))));
                    }
                }
            }
            catch
            {
            }

            var fragmentSignature = BuildFragmentSignature(path, out var fragmentCount);
            return new IfcPathContext
            {
                Path = path,
                PathIdentity = BuildPathIdentity(path),
                FragmentSignature = fragmentSignature,
                FragmentCount = fragmentCount,
                NodeTokens = nodeTokens
            };
        }

        /// <summary>
        /// An empty prefix never matches, and comparison ignores case. Example: ["A:1:2","B:3:4"]
        /// starts with ["a:1:2"].
        /// </summary>
        internal static bool StartsWithTokens(IReadOnlyList<string> candidateTokens, IReadOnlyList<string> prefixTokens)
        {
            if (prefixTokens.Count == 0 || candidateTokens.Count < prefixTokens.Count)
            {
                return false;
            }

            for (var i = 0; i < prefixTokens.Count; i++)
            {
                if (!string.Equals(candidateTokens[i], prefixTokens[i], StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        internal static bool TryMatchRootPath(IfcPathContext candidatePath, IfcPathContext rootPath, out string reason)
        {
            // A selected path without node tokens cannot place any candidate under it.
            if (rootPath.NodeTokens.Count == 0)
            {
                reason = "selected-path-tokens-unavailable";
                return false;
            }

            // Equal counts together with a matching prefix means every token is equal.
            if (candidatePath.NodeTokens.Count == rootPath.NodeTokens.Count && StartsWithTokens(candidatePath.NodeTokens, rootPath.NodeTokens))
            {
                reason = "exact-selected-path";
                return true;
            }

            // Reached only when the candidate is longer than the root, so it lies strictly below
            // it. A shorter candidate always ends as outside.
            if (StartsWithTokens(candidatePath.NodeTokens, rootPath.NodeTokens))
            {
                reason = "descendant-of-selected-path";
                return true;
            }

            reason = "outside-selected-path";
            return false;
        }

        internal static string BuildPathContextIdentity(IfcPathContext pathContext)
        {
            // A path without an identity falls back to its ordinal, as the window's selection key does.
            return string.IsNullOrWhiteSpace(pathContext.PathIdentity)
                ? "pathOrdinal=" + pathContext.PathOrdinal.ToString(CultureInfo.InvariantCulture)
                : pathContext.PathIdentity;
        }

        /// <summary>
        /// The fallback comes first and blank parts are dropped. Example: fallback "x", one path
        /// with identity "p1" and a blank-identity path with ordinal 2 give "x|p1|pathOrdinal=2".
        /// </summary>
        internal static string BuildPathScopedIdentity(IReadOnlyList<IfcPathContext> paths, string fallbackIdentity)
        {
            return string.Join("|",
                new[] { fallbackIdentity }
                    .Concat(paths.Select(BuildPathContextIdentity))
                    .Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        /// <summary>
        /// Node entries come first, then pathId, pathHandle and array, each only when non-blank.
        /// Nothing readable gives an empty string.
        /// </summary>
        private static string BuildPathIdentity(InwOaPath3 path)
        {
            var values = new List<string>();

            try
            {
                foreach (var n in path.Nodes())
                {
                    if (n is InwOaNode node)
                    {
                        values.Add(string.Format(CultureInfo.InvariantCulture, "node:{0}:{1}:{2}", EscapeKeyPart(node.ObjectName), FormatComValue(TryGetMember(node, "nwID")), FormatComValue(TryGetMember(node, "nwHandle"))));
                    }
                }
            }
            catch
            {
            }

            var pathId = FormatComValue(TryGetMember(path, "nwID"));
            var pathHandle = FormatComValue(TryGetMember(path, "nwHandle"));
            var arrayData = FormatComValue(TryGetMember(path, "ArrayData"));

            if (!string.IsNullOrWhiteSpace(pathId))
            {
                values.Add("pathId:" + pathId);
            }

            if (!string.IsNullOrWhiteSpace(pathHandle))
            {
                values.Add("pathHandle:" + pathHandle);
            }

            if (!string.IsNullOrWhiteSpace(arrayData))
            {
                values.Add("array:" + arrayData);
            }

            return string.Join("|", values.Where(part => !string.IsNullOrWhiteSpace(part)));
        }

        /// <summary>
        /// fragmentCount counts only the InwOaFragment3 items enumerated before any failure, and
        /// matches the number of "frag" entries in the signature.
        /// </summary>
        private static string BuildFragmentSignature(InwOaPath3 path, out int fragmentCount)
        {
            var values = new List<string>();
            fragmentCount = 0;

            try
            {
                foreach (var f in path.Fragments())
                {
                    if (f is InwOaFragment3 fragment)
                    {
                        fragmentCount++;
                        values.Add(string.Format(CultureInfo.InvariantCulture, "frag:{0}:{1}", FormatComValue(TryGetMember(fragment, "nwID")), FormatComValue(TryGetMember(fragment, "nwHandle"))));
                    }
                }
            }
            catch
            {
            }

            return string.Join("|", values);
        }

        /// <summary>
        /// A late-bound property read; any failure, such as a missing member or a COM error, gives
        /// null, which FormatComValue turns into an empty string.
        /// </summary>
        private static object TryGetMember(object instance, string memberName)
        {
            try
            {
                return instance.GetType().InvokeMember(
                    memberName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty,
                    null,
                    instance,
                    null,
                    CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Strings are trimmed, and arrays and other enumerables are flattened recursively with
        /// commas, dropping blank parts; an array {1, null, 3} gives "1,3". The string check must
        /// precede the IEnumerable check, since a string is enumerable and would otherwise be split
        /// into characters.
        /// </summary>
        private static string FormatComValue(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            if (value is string text)
            {
                return text.Trim();
            }

            if (value is Array array)
            {
                return string.Join(",", array.Cast<object>().Select(FormatComValue).Where(part => !string.IsNullOrWhiteSpace(part)));
            }

            if (value is IEnumerable enumerable)
            {
                var parts = new List<string>();
                foreach (var item in enumerable)
                {
                    var part = FormatComValue(item);
                    if (!string.IsNullOrWhiteSpace(part))
                    {
                        parts.Add(part);
                    }
                }
                return string.Join(",", parts);
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Blank input gives "(blank)"; otherwise the value is trimmed and '|' and ':' become '_',
        /// so " A:B " gives "A_B".
        /// </summary>
        private static string EscapeKeyPart(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "(blank)" : value.Trim().Replace("|", "_").Replace(":", "_");
        }
    }
}
