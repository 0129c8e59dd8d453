/*
 * Gives each [GeneratedRegex] partial method a body that runs on .NET Framework. The attribute
 * only stores the pattern and options. Each body calls GeneratedRegexPolyfill.For with its
 * declaring type and its own name. For finds that method by reflection, reads its attribute,
 * builds the Regex and caches it under the (type, name) pair, so every later call returns the same
 * instance. A new pattern needs both the attribute on its declaration and a matching body here.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.RegularExpressions;

// .NET Framework has no regex source generator: the attribute keeps the pattern, and each
// [GeneratedRegex] partial method is implemented below by building the Regex from its attribute.
namespace System.Text.RegularExpressions
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute : Attribute
    {
        /// <summary>
        /// Options defaults to None, so an attribute given only a pattern builds a Regex with
        /// default options.
        /// </summary>
        public GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None)
        {
            Pattern = pattern;
            Options = options;
        }

        public string Pattern { get; }
        public RegexOptions Options { get; }
    }
}

namespace RenteVo.Warehouse.Rst
{
    internal static class GeneratedRegexPolyfill
    {
        private static readonly ConcurrentDictionary<(Type, string), Regex> Cache = new();

        public static Regex For(Type type, string method) => Cache.GetOrAdd((type, method), key =>
        {
            // Only non-public static methods are found. A public method, an overloaded name
            // (GetMethod throws AmbiguousMatchException) or a missing attribute fails here, and
            // nothing is cached for that key.
            var attribute = key.Item1.GetMethod(key.Item2, BindingFlags.NonPublic | BindingFlags.Static)!.GetCustomAttribute<GeneratedRegexAttribute>()!;
            return new Regex(attribute.Pattern, attribute.Options);
        });
    }

    internal static partial class RstPortManifestLua
    {
        private static partial Regex NamePrefixRegex() => GeneratedRegexPolyfill.For(typeof(RstPortManifestLua), nameof(NamePrefixRegex));
        private static partial Regex MultiplicityRegex() => GeneratedRegexPolyfill.For(typeof(RstPortManifestLua), nameof(MultiplicityRegex));
        private static partial Regex MinCountRegex() => GeneratedRegexPolyfill.For(typeof(RstPortManifestLua), nameof(MinCountRegex));
        private static partial Regex MaxCountRegex() => GeneratedRegexPolyfill.For(typeof(RstPortManifestLua), nameof(MaxCountRegex));
    }

    internal static partial class RstPortExpander
    {
        private static partial Regex InstanceSuffixRegex() => GeneratedRegexPolyfill.For(typeof(RstPortExpander), nameof(InstanceSuffixRegex));
    }

    internal static partial class RstPortMetadata
    {
        private static partial Regex DefaultNamePortSuffixRegex() => GeneratedRegexPolyfill.For(typeof(RstPortMetadata), nameof(DefaultNamePortSuffixRegex));
    }
}
