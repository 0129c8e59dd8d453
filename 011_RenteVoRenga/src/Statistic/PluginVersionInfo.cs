/*
 * Declares an immutable record holding a plugin's name, assembly version and file version.
 */
using System.Reflection;
using System.Runtime.Loader;
using Velveren.Interface;
using NLog;
using NLog.Targets.Wrappers;

namespace RenteVo.Renga.Statistic  ;

public sealed record PluginVersionInfo(string Name, string AssemblyVersion, string FileVersion);
