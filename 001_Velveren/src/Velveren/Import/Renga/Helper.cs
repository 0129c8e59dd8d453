/*
 * Translates between Renga identifiers and the lowercase English type names used in the import. It
 * maps style-type names to parameter Guids; mesh, object and grid type Guids to names; parameter
 * Guids back to their ParameterIds property names; and typed Renga properties to boxed values in
 * fixed units. Every method is static and keeps no state, and the lookup dictionaries are rebuilt
 * on each call rather than stored. Unrecognized identifiers fall back to a marker string such as
 * none, or to null, rather than an exception.
 */
using Renga;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Velveren.Import.Renga
{
    public partial class Helper
    {
        /// <summary>
        /// Keys are lowercase words separated by spaces, so lookups must match that spelling
        /// exactly; both building element and element map to the same building element style id.
        /// </summary>
        public static Dictionary<string, Guid?> GetMeshTypes()
        {
            // A new dictionary is built on every call, so a caller may modify the returned one
            // without affecting later calls.
            Dictionary<string, Guid?> keyValues = new Dictionary<string, Guid?>()
            {
                {"assembly", ParameterIds.AssemblyId },
                {"air accessory", ParameterIds.AirAccessoryStyleId },
                {"air equipment", ParameterIds.AirEquipmentStyleId },
                {"beam", ParameterIds.BeamStyleId },
                {"column", ParameterIds.ColumnStyleId },
                {"door", ParameterIds.DoorStyleId },
                {"lighting fixture", ParameterIds.LightingFixtureStyleId },
                {"building element", ParameterIds.BuildingElementStyleId },
                {"electric distribution board", ParameterIds.DistributionBoardStyleId },
                {"layered material", ParameterIds.LayeredMaterialStyleId },
                {"line electrical circuit", ParameterIds.LineElectricalCircuitStyleId },
                {"material", ParameterIds.MaterialStyleId },
                {"mep equipment", ParameterIds.MepEquipmentStyleId },
                {"mep pipe", ParameterIds.MepPipeStyleId },
                {"mep system", ParameterIds.MepSystemStyleId },
                {"pipe accessory", ParameterIds.PipeAccessoryStyleId },
                {"pipe component", ParameterIds.PipeComponentStyleId },
                {"plate", ParameterIds.PlateProfileStyleId },
                {"plumbing fixture", ParameterIds.PlumbingFixtureStyleId },
                {"reinforcement", ParameterIds.ReinforcementStyleId },
                {"reinforcement unit", ParameterIds.ReinforcementUnitStyleId },
                {"wiring accessory", ParameterIds.WiringAccessoryStyleId },
                {"window", ParameterIds.WindowStyleId },
                {"element", ParameterIds.BuildingElementStyleId }
            };
            return keyValues;
        }
        /// <summary>
        /// Lookup is case and space sensitive: door returns the door style id, while Door or an
        /// unlisted name returns null.
        /// </summary>
        public static Guid? GetGuidByType(string Type)
        {
            var dt = GetMeshTypes();
            if(dt.ContainsKey(Type))
            {
                return dt[Type];
            }
            return null;
        }

        /// <summary>
        /// Reads a Renga property as a boxed value whose CLR type follows the property type,
        /// converting measured values to fixed units.
        /// </summary>
        public static object GetValueByPropertyType(IProperty property)
        {
            object result = null;
            // Undefined and any property type not listed below leave the result null.
            switch (property.Type)
            {
                case PropertyType.PropertyType_Undefined:
                    break;
                case PropertyType.PropertyType_Double:
                    // Each branch boxes the value, so the caller must cast or test the returned
                    // object by its runtime type.
                    result = property.GetDoubleValue();
                    break;
                case PropertyType.PropertyType_String:
                    result = property.GetStringValue();
                    break;
                // Angles come back in degrees, areas in square meters, lengths in millimeters,
                // masses in kilograms and volumes in cubic meters; the caller gets only the
                // number, so it must assume these units.
                case PropertyType.PropertyType_Angle:
                    result = property.GetAngleValue(AngleUnit.AngleUnit_Degrees);
                    break;
                case PropertyType.PropertyType_Area:
                    result = property.GetAreaValue(AreaUnit.AreaUnit_Meters2);
                    break;
                case PropertyType.PropertyType_Boolean:
                    result = property.GetBooleanValue();
                    break;
                case PropertyType.PropertyType_Enumeration:
                    // Enumeration values are returned as Renga provides them, with no conversion
                    // here.
                    result = property.GetEnumerationValue();
                    break;
                case PropertyType.PropertyType_Integer:
                    result = property.GetIntegerValue();
                    break;
                case PropertyType.PropertyType_Length:
                    result = property.GetLengthValue(LengthUnit.LengthUnit_Millimeters);
                    break;
                case PropertyType.PropertyType_Logical:
                    result = property.GetLogicalValue();
                    break;
                case PropertyType.PropertyType_Mass:
                    result = property.GetMassValue(MassUnit.MassUnit_Kilograms);
                    break;
                case PropertyType.PropertyType_Volume:
                    result = property.GetVolumeValue(VolumeUnit.VolumeUnit_Meters3);
                    break;
                default:
                    break;
            }
            return result;
        }

        /// <summary>
        /// Maps a mesh type Guid to a door or window part name by comparing it in turn against each
        /// known MeshTypes value.
        /// </summary>
        public static string GetMeshTypeByGuid(Guid meshGuid)
        {
            // Stays none when the Guid matches no branch; MeshTypes.Undefined is told apart from
            // that case and reported as other.
            string res = "none";
            if(meshGuid == MeshTypes.Undefined)
            {
                res = "other";
            }
            else if (meshGuid == MeshTypes.DoorReveal)
            {
                res = "door reveal";
            }
            else if (meshGuid == MeshTypes.DoorPanel)
            {
                res = "door panel";
            }
            else if (meshGuid == MeshTypes.DoorTransom)
            {
                res = "door transom";
            }
            else if (meshGuid == MeshTypes.DoorLining)
            {
                res = "door lining";
            }
            else if (meshGuid == MeshTypes.DoorThreshold)
            {
                res = "door threshold";
            }
            else if (meshGuid == MeshTypes.DoorPlatband)
            {
                res = "door platband";
            }
            else if (meshGuid == MeshTypes.WindowReveal)
            {
                res = "window reveal";
            }
            else if (meshGuid == MeshTypes.WindowPanel)
            {
                res = "window panel";
            }
            else if (meshGuid == MeshTypes.WindowSill)
            {
                res = "window sill";
            }
            else if (meshGuid == MeshTypes.WindowOutwardSill)
            {
                res = "window outward sill";
            }
            return res;   
        }

        /// <summary>
        /// Maps a model object's type Guid to a name by testing each known ObjectTypes value in
        /// turn. It covers more types than GetObjectType, so a roof returns roof here but none
        /// there.
        /// </summary>
        public static string GetTypeOfModelObject(global::Renga.IModelObject mo)
        {
            // This initial value is always overwritten: any type not matched below ends in the
            // final else and returns unknow at all.
            string res = "unknow";
            var objType = mo.ObjectType;
            // objType is read once from the model object and then compared by equality; a null
            // model object throws before any comparison.
            if (objType == ObjectTypes.Level)
            {
                 res = "level";
            }
            else if (objType == ObjectTypes.ElectricDistributionBoard)
            {
                  res = "electric distribution board";
            }
            else if (objType == ObjectTypes.Route)
            {
                 res =  "route";
            }
            else if (objType == ObjectTypes.LineElectricalCircuit)
            {
                 res =  "line electrical circuit";
            }
            else if (objType == ObjectTypes.Column)
            {
                 res =  "column";
            }
            else if (objType == ObjectTypes.Wall)
            {
                 res =   "wall";
            }
            else if (objType == ObjectTypes.Elevation)
            {
                 res = "elevation";
            }
            else if (objType == ObjectTypes.Roof)
            {
                 res = "roof";
            }
            else if (objType == ObjectTypes.Window)
            {
                res = "window";
            }
            else if (objType == ObjectTypes.Door)
            {
                 res =  "door";
            }
            else if (objType ==  ObjectTypes.Room)
            {
                 res = "room";
            }
            else if (objType ==  ObjectTypes.Floor)
            {
                 res = "floor";
            }
            else if (objType ==  ObjectTypes.Ramp)
            { 
                 res = "ramp";
            }
            else if (objType ==  ObjectTypes.Pipe)
            {
                 res =  "pipe";
            }
            else if (objType ==  ObjectTypes.Duct)
            {
                 res =  "duct";
            }
            else if (objType ==  ObjectTypes.Beam)
            {
                 res =  "beam";
            }
            else if (objType ==  ObjectTypes.LightingFixture)
            {
                 res =  "lighting fixture";
            }
            else if (objType ==  ObjectTypes.Stair)
            {
                 res =  "stair";
            }
            else if (objType ==  ObjectTypes.Railing)
            {
                 res = "railing";
            }
            else if (objType ==  ObjectTypes.Line3D)
            {
                 res =  "line3d";
            }
            else if (objType == ObjectTypes.WiringAccessory)
            {
                 res = "wiring accessory";
            }
            else if (objType == ObjectTypes.AssemblyInstance)
            {
                 // Assembly instances report assembly, matching the assembly key used by
                 // GetMeshTypes and by the style dictionary.
                 res =  "assembly";
            }
            else if (objType ==  ObjectTypes.Element)
            {
                 res =  "element";
            }
            else if (objType ==  ObjectTypes.Plate)
            {
                 res = "plate";
            }
            else
            {
                res = "unknow at all";

            }
            return res;
        }

        /// <summary>
        /// Only six object types are listed, so GetObjectType knows far fewer types than
        /// GetTypeOfModelObject.
        /// </summary>
        public static Dictionary<Guid, string> GetObjectTypeDictionary()
        {
            // Keys must be unique Guids; a duplicate in this initializer would throw when the
            // method runs.
            Dictionary<Guid, string> keyValues = new Dictionary<Guid, string>()
            {
                {global::Renga.ObjectTypes.Wall, "wall" },
                {global::Renga.ObjectTypes.Column, "column" },
                {global::Renga.ObjectTypes.Door, "door" },
                {global::Renga.ObjectTypes.Window, "window" },
                {global::Renga.ObjectTypes.ElectricDistributionBoard, "electric distribution board" },
                {global::Renga.ObjectTypes.Route,"route" }

            };
            return keyValues;
        }

        /// <summary>
        /// Example: the Wall Guid returns wall, while a roof or any unlisted Guid returns none. The
        /// dictionary is rebuilt on each call.
        /// </summary>
        public static string GetObjectType(Guid objectTypeGuid)
        {
            var ot = GetObjectTypeDictionary();
            if (ot.ContainsKey(objectTypeGuid))
            {
                return ot[objectTypeGuid];
            }
            return "none";
        }

        /// <summary>
        /// Returns a two-element array, with the object type name at index 0 and the grid type name
        /// at index 1. The int grid id is read through the grid enum of the object type, so the
        /// same number names a different part on a wall than on a door.
        /// </summary>
        public static string[] GetyGridTypeById(int gridTypeId, Guid objectTypeGuid)
        {
            // Both names start as none, so a grid id that matches no case still yields the object
            // name, with none for the grid.
            string objectType = "none";
            string gridType = "none";
            // Only wall, column, door and window have grid names, and each uses its own Renga
            // enum.
            if (objectTypeGuid == global::Renga.ObjectTypes.Wall)
            {
                // Example: with the Wall Guid and the id of GridTypes.Wall.FrontSide, the result
                // is wall and front side.
                switch ((global::Renga.GridTypes.Wall)gridTypeId)
                {
                    case global::Renga.GridTypes.Wall.Undefined:
                        gridType = "undefined";
                        break;
                    case global::Renga.GridTypes.Wall.FrontSide:
                        gridType = "front side";
                        break;
                    case global::Renga.GridTypes.Wall.BackSide:
                        gridType = "back side";
                        break;
                    case global::Renga.GridTypes.Wall.Bottom:
                        gridType = "bottom";
                        break;
                    case global::Renga.GridTypes.Wall.Top:
                        gridType = "top";
                        break;
                    case global::Renga.GridTypes.Wall.FirstButt:
                        gridType= "first butt";
                        break;
                    case global::Renga.GridTypes.Wall.SecondButt:
                        gridType= "second butt";
                        break;
                    case global::Renga.GridTypes.Wall.Reveal:
                        gridType= "reveal";
                        break;
                    case global::Renga.GridTypes.Wall.Cut:
                        gridType= "cut";
                        break;

                }
                objectType = "wall";
            }
            else if (objectTypeGuid == global::Renga.ObjectTypes.Column)
            {
                // Column grid ids cover side, bottom, top and cut besides undefined; any other id
                // leaves none.
                switch ((global::Renga.GridTypes.Column)gridTypeId)
                {
                    case global::Renga.GridTypes.Column.Undefined:
                        gridType = "undefined";
                        break;
                    case global::Renga.GridTypes.Column.Side:
                        gridType = "side";
                        break;
                    case global::Renga.GridTypes.Column.Bottom:
                        gridType = "bottom";
                        break;
                    case global::Renga.GridTypes.Column.Top:
                        gridType = "top";
                        break;
                    case global::Renga.GridTypes.Column.Cut:
                        gridType= "cut";
                        break;
                }
                objectType = "column";
            }
            else if (objectTypeGuid == global::Renga.ObjectTypes.Door)
            {
                switch ((global::Renga.GridTypes.Door)gridTypeId)
                {
                    case global::Renga.GridTypes.Door.Undefined:
                        gridType = "undefined";
                        break;
                    case global::Renga.GridTypes.Door.Solid:
                        gridType = "solid";
                        break;
                    case global::Renga.GridTypes.Door.Reveal:
                        gridType = "reveal";
                        break;
                    case global::Renga.GridTypes.Door.Frame:
                        gridType = "frame";
                        break;
                    case global::Renga.GridTypes.Door.Threshold:
                        gridType = "threshold";
                        break;
                    case global::Renga.GridTypes.Door.Doorlining:
                        gridType= "doorlining";
                        break;
                    case global::Renga.GridTypes.Door.Glass:
                        gridType= "glass";
                        break;
                    case global::Renga.GridTypes.Door.Platband:
                        gridType= "platband";
                        break;
                }
                objectType = "door";
            }
            else if (objectTypeGuid == global::Renga.ObjectTypes.Window)
            {
                // Window grids include outwardsill and sill, spelled as single words, unlike the
                // mesh names window outward sill and window sill.
                switch ((global::Renga.GridTypes.Window)gridTypeId)
                {
                    case global::Renga.GridTypes.Window.Undefined:
                        gridType= "undefined";
                        break;
                    case global::Renga.GridTypes.Window.Reveal:
                        gridType = "reveal";
                        break;
                    case global::Renga.GridTypes.Window.Frame:
                        gridType = "frame";
                        break;
                    case global::Renga.GridTypes.Window.Glass:
                        gridType = "glass";
                        break;
                    case global::Renga.GridTypes.Window.Outwardsill:
                        gridType= "outwardsill";
                        break;
                    case global::Renga.GridTypes.Window.Sill:
                        gridType = "sill";
                        break;
                }
                objectType = "window";
            }
            else if (objectTypeGuid == global::Renga.ObjectTypes.ElectricDistributionBoard)
            { 
                // Distribution boards and routes name only the object; their grid type stays none
                // whatever the id.
                objectType = "electric distribution board"; 
            }
            else if (objectTypeGuid == global::Renga.ObjectTypes.Route) 
            { 
                objectType = "route";
            }
            else
            {
                // An object type outside these six yields none for both entries.
                objectType = "none";
                gridType = "none";
            }
            return new string[] { objectType, gridType };
        }

        /// <summary>
        /// Uses reflection over the public static properties of ParameterIds to find the property
        /// whose value equals the given Guid, and returns its name, or null when none matches.
        /// </summary>
        public static string GetParameterName (Guid guid)
        {
            // Reflection runs on every call. If two properties held the same Guid, the name
            // returned would depend on property order, which .NET does not guarantee.
            return typeof(ParameterIds).GetProperties(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(p =>
            {
                // Properties whose value is not a Guid produce null here and are rejected by the
                // null test below.
                Guid? a = p.GetValue(null) as Guid?;
                Guid g = guid;
                return (a.GetValueOrDefault() == g) && (a != null);
            })?.Name;    
        }
    }
}
