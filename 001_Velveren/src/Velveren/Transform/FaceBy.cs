/*
 * No member equals 0, so default(FaceBy) is not one of the named values.
 */
using Velveren.Geometry;
using Newtonsoft.Json;
using System.Linq.Expressions;
using System.Text.Json.Nodes;


namespace Velveren.Transform
{
    public enum FaceBy
    {
        Square = 1,
        Normal = 2
    }
}
