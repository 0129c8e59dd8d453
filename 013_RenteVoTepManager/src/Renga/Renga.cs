/*
 * Declares managed views of the Renga COM object model: parameters, properties and the property
 * manager, projects, rooms and their 2D regions, plus the enums and structs these calls exchange.
 * Each interface is marked ComImport and TypeIdentifier, so it is an embedded interop type that
 * the runtime treats as equivalent to any other type carrying the same Guid. Members have no
 * managed body, and InternalCall lets the runtime forward each call to the native COM object.
 * Navigation runs from IProject to IPropertyManager, from containers to IProperty or IParameter,
 * and from IRoom through IRoomRegionDescription and IRegion2D to individual contours.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Renga
{
    /// <summary>
    /// The Guid is the native interface ID; casting a COM object to this interface asks the object
    /// for that ID, so a mismatch makes the cast fail with InvalidCastException.
    /// </summary>
    [ComImport]
    [Guid("094116C5-005E-4BDE-A147-E16BD5807364")]
    [TypeIdentifier()]
    public interface IParameter
    {
        /// <summary>
        /// Reports which kind of value the parameter holds; the ParameterValueType members line up
        /// with the typed Get/Set pairs below.
        /// </summary>
        [DispId(1)]
        ParameterValueType ValueType
        {
            // Accessors are separate methods, so the getter carries its own InternalCall and
            // DispId rather than inheriting them from the property.
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1)]
            get;
        }

        [DispId(2)]
        IParameterDefinition Definition
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(2)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        /// <summary>
        /// Only a getter is declared for bool values; int, double and string each have a getter and
        /// setter.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(3)]
        bool GetBoolValue();
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(5)]
        int GetIntValue();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(6)]
        void SetIntValue([In] int value);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(7)]
        double GetDoubleValue();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(8)]
        void SetDoubleValue([In] double value);
        /// <summary>
        /// The runtime turns the returned BSTR into a managed string and frees the native buffer.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(9)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetStringValue();

        /// <summary>
        /// The [In] BSTR is marshaled one way only, so the runtime makes a native copy of the
        /// string for the duration of the call.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(10)]
        void SetStringValue([In] [MarshalAs(UnmanagedType.BStr)] string value);
    }

    [ComImport]
    [Guid("29CCCDC9-6440-4A72-8198-047D9006D3B8")]
    [TypeIdentifier()]
    public interface IParameterContainer
    {
        /// <summary>
        /// Returns the IDs as a COM collection rather than a managed array.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IGuidCollection GetIds();
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(3)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IParameter Get([In] Guid Id);

        /// <summary>
        /// Takes the identifier as a string instead of a Guid. COM interfaces cannot overload a
        /// method, so the two forms need separate names and DispIds.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(5)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IParameter GetS([In] [MarshalAs(UnmanagedType.BStr)] string Id);
    }

    [ComImport]
    [Guid("BFB03135-9584-4896-8097-05080E9DDC0D")]
    [TypeIdentifier()]
    public interface IParameterDefinition
    {
        [DispId(2)]
        string Text
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(2)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

    }

    [ComImport]
    [Guid("E62A932A-63AF-4D16-BFCB-6DC44B729374")]
    [TypeIdentifier()]
    public interface IPolyCurve2D
    {
        /// <summary>
        /// Pairs with GetSegment for indexed iteration over the curve's segments.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        int GetSegmentCount();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ICurve2D GetSegment([In] int index);
    }

    [ComImport]
    [Guid("C6F88E0E-91E3-45DF-82D8-01FB601B9C1E")]
    [TypeIdentifier()]
    public interface IProject
    {
        /// <summary>
        /// Each getter returns a fresh runtime callable wrapper around the native interface
        /// pointer.
        /// </summary>
        [DispId(3)]
        IModel Model
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(3)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(4)]
        IPropertyManager PropertyManager
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(4)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(46)]
        IEntityCollection ElementStyles
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(46)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(55)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IOperation CreateOperation();

        /// <summary>
        /// Unlike CreateOperation, this form takes a model Guid, passed by value.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(63)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IOperation CreateOperationWithUndo([In] Guid modelId);
    }

    [ComImport]
    [Guid("8BCCA074-D8D4-4EBB-85FF-E558DB1660ED")]
    [TypeIdentifier()]
    public interface IProperty
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        void SetDoubleValue([In] double value_);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        void SetStringValue([In] [MarshalAs(UnmanagedType.BStr)] string value_);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(4)]
		[return: MarshalAs(UnmanagedType.BStr)]
		string GetStringValue();

        /// <summary>
        /// Setters here are type-specific, such as area, enumeration and integer. PropertyType
        /// reports which kind of value the property holds.
        /// </summary>
        [DispId(5)]
        PropertyType Type
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(5)]
            get;
        }

        [DispId(10)]
        string Name
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(10)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Takes the value together with a unit argument, so the caller states the unit explicitly.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(12)]
        void SetAreaValue([In] double value_, [In] AreaUnit unit);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(14)]
        void SetEnumerationValue([In] [MarshalAs(UnmanagedType.BStr)] string value_);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(15)]
        void SetIntegerValue([In] int value_);

        /// <summary>
        /// Besides GetStringValue, this is the only getter declared on IProperty.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(23)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetEnumerationValue();
    }

    [ComImport]
    [Guid("F8C7F785-4DA3-4F3F-BB0D-A6E41A5B86A2")]
    [TypeIdentifier()]
    public interface IPropertyContainer
    {
        /// <summary>
        /// Looks the property up by Guid, while GetS uses a string ID.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        bool Contains([In] Guid propertyId);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(3)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IProperty GetS([In] [MarshalAs(UnmanagedType.BStr)] string propertyId);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(5)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IGuidCollection GetIds();
    }

    [ComImport]
    [Guid("58500A91-B7BB-4DFF-BA50-A46F28407954")]
    [TypeIdentifier()]
    public interface IPropertyManager
    {
        /// <summary>
        /// Used with GetPropertyIdS to walk the registered properties by index.
        /// </summary>
        [DispId(3)]
        int PropertyCount
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(3)]
            get;
        }

        /// <summary>
        /// Registers a property under a string ID with a display name and a PropertyType. All three
        /// values cross as separate [In] arguments.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(10)]
        void RegisterPropertyS([In] [MarshalAs(UnmanagedType.BStr)] string propertyId, [In] [MarshalAs(UnmanagedType.BStr)] string name_, [In] PropertyType type_);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(12)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetPropertyIdS([In] int index);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(13)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetPropertyNameS([In] [MarshalAs(UnmanagedType.BStr)] string propertyId);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(14)]
        PropertyType GetPropertyTypeS([In] [MarshalAs(UnmanagedType.BStr)] string propertyId);

        /// <summary>
        /// Links a registered property to an entity type, both given as strings.
        /// IsPropertyAssignedToTypeS checks the same pairing.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(16)]
        void AssignPropertyToTypeS([In] [MarshalAs(UnmanagedType.BStr)] string propertyId, [In] [MarshalAs(UnmanagedType.BStr)] string entityType);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(18)]
        bool IsPropertyAssignedToTypeS([In] [MarshalAs(UnmanagedType.BStr)] string propertyId, [In] [MarshalAs(UnmanagedType.BStr)] string entityType);

        /// <summary>
        /// Guid and string forms have distinct names and DispIds for the same overloading reason as
        /// IParameterContainer.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(24)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IPropertyDescription GetPropertyDescription2([In] Guid propertyId);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(25)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IPropertyDescription GetPropertyDescription2S([In] [MarshalAs(UnmanagedType.BStr)] string propertyId);

        /// <summary>
        /// Returns the expression text stored for the given property and entity type pair.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(32)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetExpressionS([In] [MarshalAs(UnmanagedType.BStr)] string propertyId, [In] [MarshalAs(UnmanagedType.BStr)] string entityType);
    }

    [ComImport]
    [Guid("93537C3A-EF32-46C1-BFA5-8BCC5865B7AA")]
    [TypeIdentifier()]
    public interface IRegion2D
    {
        /// <summary>
        /// Pairs with GetContour for indexed iteration over the region's contours.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        int GetContourCount();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        [return: MarshalAs(UnmanagedType.Interface)]
        ICurve2D GetContour([In] int index);
    }
    
    [ComImport]
    [Guid("B102200D-6789-4A57-A97E-16DC283CAD38")]
    [TypeIdentifier()]
    public interface IRoom
    {
        [DispId(1)]
        string RoomName
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(2)]
        string RoomNumber
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(2)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(4)]
        bool Automatic
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(4)]
            get;
        }

        /// <summary>
        /// Point2D is a blittable struct, so the getter and setter pass it by value with no field
        /// conversion.
        /// </summary>
        [DispId(5)]
        Point2D ControlPoint
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(5)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(5)]
            [param: In]
            set;
        }

        /// <summary>
        /// Takes the room point by value and returns a description whose Region exposes the
        /// computed contours.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(6)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IRoomRegionDescription CalculateRegion([In] Point2D roomPoint);
    }
    
    [ComImport]
    [Guid("DB74FACF-AC6E-44DC-8023-7B1799280A02")]
    [TypeIdentifier()]
    public interface IRoomRegionDescription
    {
        [DispId(2)]
        IRegion2D Region
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(2)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
    }

    /// <summary>
    /// Enum equivalence rests on the scope Guid and type name given here, and each numeric value
    /// must equal the native constant.
    /// </summary>
    [TypeIdentifier("0EC5D324-8B9F-4D30-84ED-AB711618D1C1", "Renga.ParameterValueType")]
    public enum ParameterValueType
    {
        ParameterValueType_Undefined = 0,
        ParameterValueType_Bool = 1,
        ParameterValueType_Int = 2,
        ParameterValueType_Double = 3,
        ParameterValueType_String = 4,
    }

    /// <summary>
    /// Sequential layout with Pack = 8 keeps fields in declaration order. Two 16-byte members give
    /// a 32-byte struct with Origin at offset 0 and xAxis at offset 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [Guid("25A8D6C4-5460-49CE-BBA6-1D013D5A38DC")]
    [TypeIdentifier("0EC5D324-8B9F-4D30-84ED-AB711618D1C1", "Renga.Placement2D")]
    public struct Placement2D
    {
        /// <summary>
        /// Reordering these fields would swap their native offsets and scramble the data the native
        /// side reads.
        /// </summary>
        public Point2D Origin;
        public Vector2D xAxis;
    }

    /// <summary>
    /// Two doubles give 16 bytes, X at offset 0 and Y at offset 8. This must match the native
    /// struct exactly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [Guid("E5967A03-FB1B-4524-BC7F-C0EDE4BA366C")]
    [TypeIdentifier("0EC5D324-8B9F-4D30-84ED-AB711618D1C1", "Renga.Point2D")]
    public struct Point2D
    {
        public double X;
        public double Y;
    }

    /// <summary>
    /// Values are matched by number when crossing the boundary, so renumbering a member changes
    /// what the native side receives.
    /// </summary>
    [TypeIdentifier("0EC5D324-8B9F-4D30-84ED-AB711618D1C1", "Renga.PropertyType")]
    public enum PropertyType
    {
        PropertyType_Undefined = 0,
        PropertyType_Double = 1,
        PropertyType_String = 2,
        PropertyType_Angle = 3,
        PropertyType_Area = 4,
        PropertyType_Boolean = 5,
        PropertyType_Enumeration = 6,
        PropertyType_Integer = 7,
        PropertyType_Length = 8,
        PropertyType_Logical = 9,
        PropertyType_Mass = 10,
        PropertyType_Volume = 11,
    }

    /// <summary>
    /// Same layout as Point2D but a separate type, so a direction and a position cannot be swapped
    /// without an explicit conversion.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    [Guid("2AC6A2AF-5B07-4E44-BBA1-8218901C178F")]
    [TypeIdentifier("0EC5D324-8B9F-4D30-84ED-AB711618D1C1", "Renga.Vector2D")]
    public struct Vector2D
    {
        public double X;
        public double Y;
    }
}
