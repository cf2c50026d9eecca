/*
 * Reads loosely typed Object Explorer node objects through reflection, without compile-time
 * knowledge of their types. BuildDescriptor copies four named properties into a NodeDescriptor as
 * strings. TryExtractConnectionString walks a breadth-first graph that starts at the node. It
 * tests each object it reaches for a DbConnection, a connection-string property or a parameterless
 * GetConnectionString method, and queues a fixed list of well-known child properties plus a few
 * other reference-typed properties. A reference-identity visited set and a dequeue cap stop cycles
 * and large graphs from running forever, and property getters that throw are treated as absent.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using SsmsPygmyExtension.Core.Models;

namespace SsmsPygmyExtension.Catalog;

public sealed class NodeObjectAdapter
{
    private static readonly string[] DescriptorPropertyNames =
    [
        "UrnPath",
        "NavigationContext",
        "InvariantName",
        "Context"
    ];

    /// <summary>
    /// Property names followed first when looking for nested objects, in this order; through
    /// GetPropertyValue they match case-insensitively and may be non-public.
    /// </summary>
    private static readonly string[] TraversalPropertyNames =
    [
        "Connection",
        "ConnectionInfo",
        "SqlConnectionInfo",
        "UIConnectionInfo",
        "ManagedConnection",
        "ServerConnection",
        "Context",
        "NodeContext",
        "Item",
        "Parent",
        "Hierarchy"
    ];

    /// <summary>
    /// Throws on a null node; any of the four properties that is missing, unreadable, throwing or
    /// blank comes out as null rather than failing the build.
    /// </summary>
    public NodeDescriptor BuildDescriptor(object selectedNode)
    {
        if (selectedNode is null)
        {
            throw new ArgumentNullException(nameof(selectedNode));
        }

        return new NodeDescriptor
        {
            UrnPath = GetPropertyValueAsString(selectedNode, "UrnPath"),
            NavigationContext = GetPropertyValueAsString(selectedNode, "NavigationContext"),
            InvariantName = GetPropertyValueAsString(selectedNode, "InvariantName"),
            Context = GetPropertyValueAsString(selectedNode, "Context")
        };
    }

    /// <summary>
    /// Returns true with the first connection string found in breadth-first order, so objects
    /// nearer the node win over deeper ones; on false connectionString is null and failureReason
    /// says why, and on true failureReason is empty.
    /// </summary>
    public bool TryExtractConnectionString(object? selectedNode, out string? connectionString, out string failureReason)
    {
        connectionString = null;

        if (selectedNode is null)
        {
            failureReason = "Selected node is null.";
            return false;
        }

        var queue = new Queue<object?>();
        // Reference identity, not Equals, decides whether an object was already seen, so a cycle
        // such as a child whose Parent leads back is walked once, while distinct objects that
        // compare equal are each inspected.
        var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
        queue.Enqueue(selectedNode);

        var visitedCount = 0;
        // The cap counts dequeues, including the nulls and repeats skipped below, so at most 300
        // items leave the queue; if none of the first 300 items matches, the search fails even
        // when a deeper object would have matched.
        while (queue.Count > 0 && visitedCount < 300)
        {
            visitedCount++;
            var instance = queue.Dequeue();
            if (instance is null || !visited.Add(instance))
            {
                continue;
            }

            if (TryExtractConnectionStringFromObject(instance, out connectionString))
            {
                failureReason = string.Empty;
                return true;
            }

            // Children are queued only after the current object itself gave no match, which keeps
            // the search level by level.
            foreach (var nestedObject in EnumerateNestedObjects(instance))
            {
                if (nestedObject is not null)
                {
                    queue.Enqueue(nestedObject);
                }
            }
        }

        failureReason = "Could not extract active connection string from SSMS Object Explorer node context.";
        return false;
    }

    /// <summary>
    /// Tries three sources in a fixed order and stops at the first that yields a usable value: a
    /// DbConnection's own ConnectionString, then three named properties checked by
    /// LooksLikeConnectionString, then a parameterless string-returning GetConnectionString method.
    /// </summary>
    private static bool TryExtractConnectionStringFromObject(object instance, out string? connectionString)
    {
        connectionString = null;

        // A DbConnection is accepted on any non-blank string, without the Data Source or Server=
        // test applied to the other sources.
        if (instance is DbConnection dbConnection &&
            !string.IsNullOrWhiteSpace(dbConnection.ConnectionString))
        {
            connectionString = dbConnection.ConnectionString;
            return true;
        }

        foreach (var propertyName in new[] { "ConnectionString", "NonPooledConnectionString", "SecureConnectionString" })
        {
            var value = GetPropertyValueAsString(instance, propertyName);
            if (!LooksLikeConnectionString(value))
            {
                continue;
            }

            connectionString = value;
            return true;
        }

        // Type.EmptyTypes limits the lookup to the overload with no parameters; public and
        // non-public instance methods both count.
        var connectionStringMethod = instance.GetType().GetMethod(
            "GetConnectionString",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            binder: null,
            Type.EmptyTypes,
            modifiers: null);

        if (connectionStringMethod is not null && connectionStringMethod.ReturnType == typeof(string))
        {
            try
            {
                // An exception from the invoked method is caught below, so a throwing method only
                // makes this object a non-match.
                var methodValue = connectionStringMethod.Invoke(instance, parameters: null) as string;
                if (LooksLikeConnectionString(methodValue))
                {
                    connectionString = methodValue;
                    return true;
                }
            }
            catch
            {
                // Swallow and continue traversing alternate candidates.
            }
        }

        return false;
    }

    /// <summary>
    /// Yields the traversal properties first, then up to 12 public, readable, non-indexed
    /// properties whose declared type is neither string nor a value type, in reflection order; the
    /// same object can come out twice, and the caller's visited set drops the repeat. Nulls are
    /// never yielded.
    /// </summary>
    private static IEnumerable<object?> EnumerateNestedObjects(object instance)
    {
        foreach (var propertyName in TraversalPropertyNames)
        {
            var value = GetPropertyValue(instance, propertyName);
            if (value is not null)
            {
                yield return value;
            }
        }

        // The filter checks the declared type, so a property declared as object that holds a boxed
        // number still passes and is queued.
        var properties = instance.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Where(property => property.CanRead
                               && property.GetIndexParameters().Length == 0
                               && property.PropertyType != typeof(string)
                               && !property.PropertyType.IsValueType)
            .Take(12);

        foreach (var property in properties)
        {
            object? value;
            try
            {
                value = property.GetValue(instance, null);
            }
            catch
            {
                continue;
            }

            if (value is not null)
            {
                yield return value;
            }
        }
    }

    /// <summary>
    /// Returns null when no readable non-indexed property matches or when its getter throws, so
    /// callers cannot tell a missing property from one holding null.
    /// </summary>
    private static object? GetPropertyValue(object instance, string propertyName)
    {
        // Several properties may share the name (overloaded indexers, or one hiding a base property
        // of another type), so the first non-indexed one is taken, the most derived coming first.
        var property = instance.GetType()
            .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(candidate => string.Equals(candidate.Name, propertyName, StringComparison.OrdinalIgnoreCase)
                                         && candidate.GetIndexParameters().Length == 0);

        if (property is null || !property.CanRead)
        {
            return null;
        }

        try
        {
            return property.GetValue(instance, null);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the first non-blank value among propertyNames, turning non-strings into text with
    /// Convert.ToString; for example an int property holding 5 gives "5", a blank string or null
    /// moves on to the next name, and null comes back when no name qualifies.
    /// </summary>
    private static string? GetPropertyValueAsString(object instance, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            var value = GetPropertyValue(instance, propertyName);
            if (value is null)
            {
                continue;
            }

            if (value is string stringValue)
            {
                if (!string.IsNullOrWhiteSpace(stringValue))
                {
                    return stringValue;
                }

                continue;
            }

            var converted = Convert.ToString(value);
            if (!string.IsNullOrWhiteSpace(converted))
            {
                return converted;
            }
        }

        return null;
    }

    /// <summary>
    /// A case-insensitive substring test: "server=db1;database=x" and "Data Source=db1" pass, while
    /// "Server = db1" with a space before the equals sign and "Address=db1" do not.
    /// </summary>
    private static bool LooksLikeConnectionString(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var candidate = value!;
        return candidate.IndexOf("Data Source", StringComparison.OrdinalIgnoreCase) >= 0
               || candidate.IndexOf("Server=", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Compares by identity and hashes with RuntimeHelpers.GetHashCode, so overridden Equals or
    /// GetHashCode on node objects are never called during the visited check.
    /// </summary>
    private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        public static readonly ReferenceEqualityComparer Instance = new();

        private ReferenceEqualityComparer()
        {
        }

        public new bool Equals(object? x, object? y)
        {
            return ReferenceEquals(x, y);
        }

        public int GetHashCode(object obj)
        {
            return RuntimeHelpers.GetHashCode(obj);
        }
    }
}
