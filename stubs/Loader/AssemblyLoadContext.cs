// Stand-in for .NET's AssemblyLoadContext on .NET Framework / Mono, which have none: only the
// members InitApp calls. Assemblies load through Assembly.LoadFrom into the one AppDomain; each
// context records the assemblies it loaded, and AppDomain.AssemblyResolve hands a failed
// reference to the context that owns the requesting assembly (its Load override, then its
// Resolving handlers), or to the Default context's Resolving handlers when no context owns it.
using System.Reflection;

namespace System.Runtime.Loader;

public class AssemblyLoadContext
{
    private static readonly object Sync = new object();
    // Which context loaded each assembly; assemblies missing here belong to Default.
    private static readonly Dictionary<Assembly, AssemblyLoadContext> Owners = new Dictionary<Assembly, AssemblyLoadContext>();

    public static AssemblyLoadContext Default { get; } = new AssemblyLoadContext("Default", false);

    static AssemblyLoadContext()
    {
        AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
    }

    private readonly bool isCollectible;

    protected AssemblyLoadContext(string name, bool isCollectible = false)
    {
        Name = name;
        this.isCollectible = isCollectible;
    }

    public string Name { get; }

    public event Func<AssemblyLoadContext, AssemblyName, Assembly> Resolving;

    /// <summary>Assemblies this context loaded; for Default, every loaded assembly no other context owns.</summary>
    public IEnumerable<Assembly> Assemblies
    {
        get
        {
            lock (Sync)
            {
                if (this == Default)
                    return AppDomain.CurrentDomain.GetAssemblies().Where(a => !Owners.ContainsKey(a)).ToList();
                return Owners.Where(p => p.Value == this).Select(p => p.Key).ToList();
            }
        }
    }

    public static AssemblyLoadContext GetLoadContext(Assembly assembly)
    {
        if (assembly == null) throw new ArgumentNullException(nameof(assembly));
        lock (Sync)
            return Owners.TryGetValue(assembly, out var context) ? context : Default;
    }

    /// <summary>The first context that loads an assembly owns it (one AppDomain holds one copy).</summary>
    public Assembly LoadFromAssemblyPath(string assemblyPath)
    {
        var assembly = Assembly.LoadFrom(assemblyPath);
        if (this != Default)
        {
            lock (Sync)
            {
                if (!Owners.ContainsKey(assembly))
                    Owners[assembly] = this;
            }
        }
        return assembly;
    }

    public Assembly LoadFromAssemblyName(AssemblyName assemblyName) => Assembly.Load(assemblyName);

    /// <summary>Override point for a context's own resolution; null leaves the name to Resolving.</summary>
    protected virtual Assembly Load(AssemblyName assemblyName) => null;

    /// <summary>
    /// .NET Framework cannot unload assemblies from a running AppDomain: this only forgets what
    /// the context loaded (GetLoadContext then answers Default) and stops resolving for it.
    /// </summary>
    public void Unload()
    {
        if (!isCollectible)
            throw new InvalidOperationException("Cannot unload a non-collectible AssemblyLoadContext.");
        lock (Sync)
        {
            foreach (var assembly in Owners.Where(p => p.Value == this).Select(p => p.Key).ToList())
                Owners.Remove(assembly);
        }
        Resolving = null;
    }

    private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
    {
        var name = new AssemblyName(args.Name);
        var context = args.RequestingAssembly != null ? GetLoadContext(args.RequestingAssembly) : Default;
        var assembly = context.Load(name);
        if (assembly != null)
            return assembly;
        var handlers = context.Resolving;
        if (handlers == null)
            return null;
        foreach (Func<AssemblyLoadContext, AssemblyName, Assembly> handler in handlers.GetInvocationList())
        {
            assembly = handler(context, name);
            if (assembly != null)
                return assembly;
        }
        return null;
    }
}
