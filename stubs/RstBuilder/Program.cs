// Stand-in for RstBuilder.exe, the outside tool that builds an RST file (a zip) from a style's
// parameters.json, its main.lua and the included Lua files. It checks that the inputs exist and
// that parameters.json is a JSON object, and packs them: parameters.json, main.lua and
// includes/<file> for each -i. The real tool also compiles the Lua; this one keeps it as it is.
// Usage: RstBuilder.exe <parameters.json> <main.lua> -o <output.rst> [-i <include.lua>]... [--stdlversion <v>]
using System.IO.Compression;

namespace RstBuilder
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                var positional = new List<string>();
                var includes = new List<string>();
                string output = null;
                for (var i = 0; i < args.Length; i++)
                {
                    if (args[i] == "-o" && i + 1 < args.Length) output = args[++i];
                    else if (args[i] == "-i" && i + 1 < args.Length) includes.Add(args[++i]);
                    else if (args[i] == "--stdlversion" && i + 1 < args.Length) i++;
                    else positional.Add(args[i]);
                }
                if (positional.Count != 2 || output == null)
                {
                    Console.Error.WriteLine("usage: RstBuilder.exe <parameters.json> <main.lua> -o <output.rst> [-i <include.lua>]... [--stdlversion <v>]");
                    return 2;
                }
                var parameters = File.ReadAllText(positional[0]);
                if (!(Newtonsoft.Json.JsonConvert.DeserializeObject(parameters) is Newtonsoft.Json.Linq.JObject))
                    throw new InvalidDataException("parameters.json is not a JSON object");
                if (File.Exists(output)) File.Delete(output);
                using (var zip = ZipFile.Open(output, ZipArchiveMode.Create))
                {
                    zip.CreateEntryFromFile(positional[0], "parameters.json");
                    zip.CreateEntryFromFile(positional[1], "main.lua");
                    foreach (var include in includes) zip.CreateEntryFromFile(include, "includes/" + Path.GetFileName(include));
                }
                Console.WriteLine($"{output}: {includes.Count} include(s)");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
