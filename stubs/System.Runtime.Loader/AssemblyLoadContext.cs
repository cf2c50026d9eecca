// Stand-in for System.Runtime.Loader's AssemblyLoadContext on Mono: the members that
// Microsoft.Data.SqlClient's managed build calls, handed on to the AppDomain's own loading.
using System.Reflection;

namespace System.Runtime.Loader;

public class AssemblyLoadContext
{
    private AssemblyLoadContext()
    {
        AppDomain.CurrentDomain.AssemblyResolve += (_, args) => Resolve(new AssemblyName(args.Name));
        AppDomain.CurrentDomain.DomainUnload += (_, _) => Unloading?.Invoke(this);
    }

    public static AssemblyLoadContext Default { get; } = new();

    public event Func<AssemblyLoadContext, AssemblyName, Assembly?>? Resolving;

    public event Action<AssemblyLoadContext>? Unloading;

    public static AssemblyLoadContext? GetLoadContext(Assembly assembly)
    {
        // Every assembly reports the Default context here, while the .NET class returns the
        // context that actually loaded it.
        return assembly is null ? throw new ArgumentNullException(nameof(assembly)) : Default;
    }

    public Assembly LoadFromAssemblyPath(string assemblyPath)
    {
        return Assembly.LoadFrom(assemblyPath);
    }

    private Assembly? Resolve(AssemblyName name)
    {
        foreach (var handler in Resolving?.GetInvocationList() ?? [])
        {
            if (((Func<AssemblyLoadContext, AssemblyName, Assembly?>)handler)(this, name) is { } assembly)
            {
                return assembly;
            }
        }

        return null;
    }
}
