// Stand-in for .NET's AssemblyDependencyResolver on .NET Framework / Mono: reads the component's
// <name>.deps.json (if present) and answers a path only for a runtime file of that name that
// exists in the component's folder.
using System.Reflection;
using System.Web.Script.Serialization;

namespace System.Runtime.Loader;

public sealed class AssemblyDependencyResolver
{
    private readonly string componentDirectory;
    // Runtime files listed in deps.json, as paths relative to the component's folder.
    private readonly List<string> runtimeFiles = new List<string>();

    public AssemblyDependencyResolver(string componentAssemblyPath)
    {
        componentDirectory = Path.GetDirectoryName(Path.GetFullPath(componentAssemblyPath));
        var depsPath = Path.Combine(componentDirectory, Path.GetFileNameWithoutExtension(componentAssemblyPath) + ".deps.json");
        if (!File.Exists(depsPath))
            return;
        // "targets": { "<framework>": { "<library>/<version>": { "runtime": { "<path>": {...} } } } }
        var deps = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(depsPath)) as Dictionary<string, object>;
        if (deps == null || !(deps.TryGetValue("targets", out var targets) && targets is Dictionary<string, object> frameworks))
            return;
        foreach (var libraries in frameworks.Values.OfType<Dictionary<string, object>>())
            foreach (var library in libraries.Values.OfType<Dictionary<string, object>>())
                if (library.TryGetValue("runtime", out var runtime) && runtime is Dictionary<string, object> files)
                    runtimeFiles.AddRange(files.Keys);
    }

    public string ResolveAssemblyToPath(AssemblyName assemblyName)
    {
        foreach (var file in runtimeFiles)
        {
            if (!string.Equals(Path.GetFileNameWithoutExtension(file), assemblyName.Name, StringComparison.OrdinalIgnoreCase))
                continue;
            // The build copies a package's lib/<tfm>/X.dll flat beside the component.
            foreach (var candidate in new[] { Path.Combine(componentDirectory, file), Path.Combine(componentDirectory, Path.GetFileName(file)) })
                if (File.Exists(candidate))
                    return candidate;
        }
        return null;
    }
}
