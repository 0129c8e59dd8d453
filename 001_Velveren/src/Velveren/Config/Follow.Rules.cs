/*
 * Plain data shapes for JSON config: RootFollow wraps a list of Follow entries, each with an
 * ordering number, a modificator and an option, while Root keeps Follow and Transform untyped.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Velveren.Common;

namespace Velveren.Config
{
    public class RootFollow
    {
        public List<Follow> follow { get; set; }
    }
    public class Follow
    {
        public int orderBy { get; set; }
        public string modificator { get; set; }
        public string option { get; set; }
    }
    public class Root
    {
        public object Follow { get; set; }
        public object Transform { get; set; }
    }
}
