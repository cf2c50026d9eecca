/*
 * Derives a catalog node context from the four raw descriptor strings. It scans every string for
 * segments shaped like Key[@Name='value'] and collects them into one case-insensitive map. The
 * node must mention SSISDB; folder, project and optional package names are then read through
 * fallback segment keys. A package name makes the node a Package kind, otherwise it is a Project.
 * On failure it returns false with a reason and a null context.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using SsmsPygmyExtension.Core.Abstractions;
using SsmsPygmyExtension.Core.Models;

namespace SsmsPygmyExtension.Core.Services;

public sealed class SsisCatalogNodeContextResolver : INodeContextResolver
{
    private static readonly Regex NamedSegmentRegex = new Regex(
        @"(?<name>[A-Za-z0-9_]+)\[@Name='(?<value>(?:''|[^'])*)'\]",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Used as the server name when no Server segment is present.
    /// </summary>
    private const string ActiveConnectionServerPlaceholder = "(active SSMS connection)";

    public bool TryResolve(NodeDescriptor descriptor, out SsisCatalogNodeContext? context, out string failureReason)
    {
        context = null;
        // A null descriptor is replaced by an empty one, which yields no segments and so fails the
        // SSISDB check below.
        var safeDescriptor = descriptor ?? new NodeDescriptor();
        var values = BuildSegmentMap(safeDescriptor);

        if (!ContainsSsisDbCatalog(safeDescriptor, values))
        {
            failureReason = "Node is not under SSISDB Integration Services Catalog.";
            return false;
        }

        // A missing Server segment does not fail resolution; the fixed text above is used instead.
        var serverName = GetSegmentValue(values, "Server") ?? ActiveConnectionServerPlaceholder;

        // The folder comes from Folder, else CatalogFolder, and resolution fails only when both
        // are absent or blank.
        if (!TryGetSegmentValue(values, "Folder", out var folderName) &&
            !TryGetSegmentValue(values, "CatalogFolder", out folderName))
        {
            failureReason = "Could not resolve SSIS folder name from selected node metadata.";
            return false;
        }

        // ProjectInfo takes precedence over Project, and a missing one falls through to the other.
        if (!TryGetSegmentValue(values, "ProjectInfo", out var projectName) &&
            !TryGetSegmentValue(values, "Project", out projectName))
        {
            failureReason = "Could not resolve SSIS project name from selected node metadata.";
            return false;
        }

        // PackageInfo is read first, then Package. Their absence marks a project node, not a
        // failure.
        var packageName = GetSegmentValue(values, "PackageInfo") ?? GetSegmentValue(values, "Package");
        var nodeKind = string.IsNullOrWhiteSpace(packageName)
            ? SsisCatalogNodeKind.Project
            : SsisCatalogNodeKind.Package;

        if (nodeKind == SsisCatalogNodeKind.Package)
        {
            // A package called Load becomes Load.dtsx; names that already end in .dtsx, in any
            // case, are kept as they are.
            packageName = NormalizePackageName(packageName!);
        }

        context = new SsisCatalogNodeContext(
            nodeKind: nodeKind,
            serverName: serverName,
            folderName: folderName!,
            projectName: projectName!,
            packageName: packageName,
            descriptor: safeDescriptor);

        failureReason = string.Empty;
        return true;
    }

    private static Dictionary<string, List<string>> BuildSegmentMap(NodeDescriptor descriptor)
    {
        // The order of these calls sets precedence: the first source to supply a key provides the
        // value that GetSegmentValue returns.
        var values = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        ExtractSegments(descriptor.NavigationContext, values);
        ExtractSegments(descriptor.UrnPath, values);
        ExtractSegments(descriptor.InvariantName, values);
        ExtractSegments(descriptor.Context, values);
        return values;
    }

    private static void ExtractSegments(string? input, Dictionary<string, List<string>> values)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return;
        }

        foreach (Match match in NamedSegmentRegex.Matches(input!))
        {
            if (!match.Success)
            {
                continue;
            }

            var key = match.Groups["name"].Value;
            var rawValue = match.Groups["value"].Value;
            // Blank keys and values are skipped, so an empty-named segment never counts as
            // present.
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(rawValue))
            {
                continue;
            }

            // Undoes the doubled-quote escape, turning Q1''s into Q1's.
            var value = rawValue.Replace("''", "'");
            if (!values.TryGetValue(key, out var bucket))
            {
                bucket = new List<string>();
                values[key] = bucket;
            }

            // A value repeated for the same key across sources is stored once, at its first
            // position.
            if (!bucket.Contains(value))
            {
                bucket.Add(value);
            }
        }
    }

    private static bool ContainsSsisDbCatalog(NodeDescriptor descriptor, IReadOnlyDictionary<string, List<string>> segmentMap)
    {
        // An explicit Catalog segment of SSISDB is enough. Otherwise, any case-insensitive
        // occurrence of the text SSISDB in any raw string passes the check.
        if (TryGetSegmentValue(segmentMap, "Catalog", out var catalog) &&
            string.Equals(catalog, "SSISDB", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return ContainsToken(descriptor.NavigationContext, "SSISDB") ||
               ContainsToken(descriptor.UrnPath, "SSISDB") ||
               ContainsToken(descriptor.InvariantName, "SSISDB") ||
               ContainsToken(descriptor.Context, "SSISDB");
    }

    private static bool ContainsToken(string? value, string token)
    {
        return !(value == null || value.Length == 0) && value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool TryGetSegmentValue(IReadOnlyDictionary<string, List<string>> values, string segmentName, out string? value)
    {
        value = GetSegmentValue(values, segmentName);
        return !string.IsNullOrWhiteSpace(value);
    }

    /// <summary>
    /// Returns the first value collected for a key, or null when there is none.
    /// </summary>
    private static string? GetSegmentValue(IReadOnlyDictionary<string, List<string>> values, string segmentName)
    {
        if (!values.TryGetValue(segmentName, out var bucket) || bucket.Count == 0)
        {
            return null;
        }

        return bucket[0];
    }

    private static string NormalizePackageName(string packageName)
    {
        var normalized = packageName.Trim();
        if (normalized.Length == 0)
        {
            return normalized;
        }

        if (!normalized.EndsWith(".dtsx", StringComparison.OrdinalIgnoreCase))
        {
            return normalized + ".dtsx";
        }

        return normalized;
    }
}
