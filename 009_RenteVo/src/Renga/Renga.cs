/*
 * Declares, for .NET COM interop, the slice of a native object model that this program calls:
 * projects, models, model objects, their properties, views and undoable operations. A project
 * exposes its model, property manager, assemblies and operations; a model yields its object
 * collection; each object yields a property container whose properties are written through typed
 * setters that take the unit enums below. Because every interface is ComImport, calls go through
 * the native vtable by slot position, so member order has to match the native layout exactly. The
 * TypeIdentifier attributes make these local declarations type-equivalent to the same types
 * declared elsewhere.
 */
namespace Renga
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.Marshalling;

    /// <summary>
    /// Enums carry the scope GUID plus a full type name in TypeIdentifier, because unlike
    /// interfaces they have no Guid attribute to supply their identity for type equivalence.
    /// </summary>
    [TypeIdentifier(@"0EC5D324-8B9F-4D30-84ED-AB711618D1C1", @"Renga.AngleUnit")]
    public enum AngleUnit : int
    {
        /// <summary>
        /// Every unit enum in this namespace uses 0 for an unknown unit, so a default-initialised
        /// variable passed to a setter carries no valid unit.
        /// </summary>
        AngleUnit_Unknown = 0,
        AngleUnit_Degrees = 1,
        AngleUnit_Radians = 2,
    }

    [TypeIdentifier(@"0EC5D324-8B9F-4D30-84ED-AB711618D1C1", @"Renga.AreaUnit")]
    public enum AreaUnit : int
    {
        AreaUnit_Unknown = 0,
        AreaUnit_Millimeters2 = 1,
        AreaUnit_Centimeters2 = 2,
        AreaUnit_Meters2 = 3,
    }

    /// <summary>
    /// Methods use the default PreserveSig behaviour, so a failing HRESULT from the native side is
    /// thrown as a .NET exception rather than returned.
    /// </summary>
    [Guid(@"6D193059-9942-488E-8667-E39E4FDB448E")]
    [ComImport()]
    [TypeIdentifier()]
    public interface IEntityCollection
    {
        /// <summary>
        /// MarshalAs Interface returns the native object as a runtime-callable wrapper around its
        /// COM interface pointer.
        /// </summary>
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IEntity GetById([In()] System.Int32 Id);
    }


    /// <summary>
    /// Declaration order, not DispId, fixes the vtable slot, so GetObjects occupies the first slot
    /// of this interface and Id the seventh.
    /// </summary>
    [Guid(@"6321612C-D9B0-409E-B1AC-210D1B3ED3FC")]
    [ComImport()]
    [TypeIdentifier()]
    public interface IModel
    {
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IModelObjectCollection GetObjects();

        /// <summary>
        /// Each ReservedSlot method is a placeholder that keeps its vtable position filled so later
        /// members land on the right slot; removing or reordering one shifts every member after it
        /// onto the wrong native function.
        /// </summary>
        void ReservedSlot2();
        void ReservedSlot3();
        void ReservedSlot4();
        void ReservedSlot5();
        void ReservedSlot6();

        /// <summary>
        /// A get-only property takes exactly one vtable slot, for its getter, which is why it
        /// counts as slot 7 here.
        /// </summary>
        [DispId(7)]
        System.Guid Id
        {
            [DispId(7)]
            get;
        }
    }


    /// <summary>
    /// Name and ObjectTypeS come back as BSTRs that the marshaller copies into managed strings.
    /// </summary>
    [Guid(@"41D65038-B943-4BBF-BC82-0EA6CFBB8745")]
    [ComImport()]
    [TypeIdentifier()]
    public interface IModelObject
    {
        /// <summary>
        /// ObjectType and UniqueId are both Guids, but ObjectTypeS exposes the type as a string
        /// while Id is a plain Int32 used by the collections' GetById lookups.
        /// </summary>
        [DispId(1)]
        System.Guid ObjectType
        {
            [DispId(1)]
            get;
        }

        [DispId(2)]
        System.Int32 Id
        {
            [DispId(2)]
            get;
        }

        [DispId(3)]
        string Name
        {
            [DispId(3)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        [DispId(4)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IPropertyContainer GetProperties();

        /// <summary>
        /// The placeholder slot numbers match the DispIds around them, so slot N sits where DispId
        /// N would be.
        /// </summary>
        void ReservedSlot5();

        [DispId(6)]
        string ObjectTypeS
        {
            [DispId(6)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        void ReservedSlot7();
        void ReservedSlot8();

        [DispId(9)]
        System.Guid UniqueId
        {
            [DispId(9)]
            get;
        }
    }


    /// <summary>
    /// GetById sits in the third slot, behind two placeholders, and takes the same Int32 that
    /// IModelObject.Id returns.
    /// </summary>
    [Guid(@"0937437D-07DC-47AC-BAAE-8DC0CF3F19D7")]
    [ComImport()]
    [TypeIdentifier()]
    public interface IModelObjectCollection
    {
        void ReservedSlot1();
        void ReservedSlot2();

        [DispId(3)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IModelObject GetById([In()] System.Int32 Id);
    }


    /// <summary>
    /// In .NET COM interop a derived ComImport interface's vtable layout comes only from its own
    /// declared members, not the inherited IView ones, so the placeholders here must fill every
    /// slot before RepresentedEntityId.
    /// </summary>
    [Guid(@"26E2531E-BEBB-4691-817D-D47C932D05E5")]
    [ComImport()]
    [TypeIdentifier()]
    public interface IModelView
        :IView
    {
        /// <summary>
        /// Nine placeholders put RepresentedEntityId at the tenth slot of this interface, even
        /// though its DispId is 107.
        /// </summary>
        void ReservedSlot1();
        void ReservedSlot2();
        void ReservedSlot3();
        void ReservedSlot4();
        void ReservedSlot5();
        void ReservedSlot6();
        void ReservedSlot7();
        void ReservedSlot8();
        void ReservedSlot9();

        /// <summary>
        /// The returned Int32 has the same type as the ids accepted by IEntityCollection.GetById
        /// and IModelObjectCollection.GetById.
        /// </summary>
        [DispId(107)]
        System.Int32 RepresentedEntityId
        {
            [DispId(107)]
            get;
        }
    }


    /// <summary>
    /// Start, Apply and Rollback occupy the first three slots in that order, matching their DispIds
    /// 1 to 3.
    /// </summary>
    [Guid(@"D4553852-96BA-4F90-A33A-5BC6C4379045")]
    [ComImport()]
    [TypeIdentifier()]
    public interface IOperation
    {
        /// <summary>
        /// Start, Apply and Rollback are declared here only; the call order the native side expects
        /// between them is not enforced by this interface.
        /// </summary>
        [DispId(1)]
        void Start();

        [DispId(2)]
        void Apply();

        [DispId(3)]
        void Rollback();
    }


    /// <summary>
    /// This interface spans 63 slots; only Model, PropertyManager, Assemblies and
    /// CreateOperationWithUndo are callable, and each sits at the slot equal to its DispId.
    /// </summary>
    [Guid(@"C6F88E0E-91E3-45DF-82D8-01FB601B9C1E")]
    [ComImport()]
    [TypeIdentifier()]
    public interface IProject
    {
        /// <summary>
        /// The first two placeholders put Model at slot 3 and PropertyManager at slot 4.
        /// </summary>
        void ReservedSlot1();
        void ReservedSlot2();

        [DispId(3)]
        IModel Model
        {
            [DispId(3)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        [DispId(4)]
        IPropertyManager PropertyManager
        {
            [DispId(4)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        void ReservedSlot5();
        void ReservedSlot6();
        void ReservedSlot7();
        void ReservedSlot8();
        void ReservedSlot9();
        void ReservedSlot10();
        void ReservedSlot11();
        void ReservedSlot12();
        void ReservedSlot13();
        void ReservedSlot14();
        void ReservedSlot15();
        void ReservedSlot16();
        void ReservedSlot17();
        void ReservedSlot18();
        void ReservedSlot19();
        void ReservedSlot20();
        void ReservedSlot21();
        void ReservedSlot22();
        void ReservedSlot23();
        void ReservedSlot24();
        void ReservedSlot25();
        void ReservedSlot26();
        void ReservedSlot27();
        void ReservedSlot28();
        void ReservedSlot29();
        void ReservedSlot30();
        void ReservedSlot31();
        void ReservedSlot32();
        void ReservedSlot33();
        void ReservedSlot34();
        void ReservedSlot35();
        void ReservedSlot36();
        void ReservedSlot37();
        void ReservedSlot38();
        void ReservedSlot39();
        void ReservedSlot40();
        void ReservedSlot41();

        /// <summary>
        /// Slots 5 to 41 are placeholders, which leaves Assemblies at slot 42.
        /// </summary>
        [DispId(42)]
        IEntityCollection Assemblies
        {
            [DispId(42)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }

        void ReservedSlot43();
        void ReservedSlot44();
        void ReservedSlot45();
        void ReservedSlot46();
        void ReservedSlot47();
        void ReservedSlot48();
        void ReservedSlot49();
        void ReservedSlot50();
        void ReservedSlot51();
        void ReservedSlot52();
        void ReservedSlot53();
        void ReservedSlot54();
        void ReservedSlot55();
        void ReservedSlot56();
        void ReservedSlot57();
        void ReservedSlot58();
        void ReservedSlot59();
        void ReservedSlot60();
        void ReservedSlot61();
        void ReservedSlot62();

        /// <summary>
        /// Takes a Guid, the same type that IModel.Id returns; slots 43 to 62 are placeholders
        /// before it.
        /// </summary>
        [DispId(63)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IOperation CreateOperationWithUndo([In()] System.Guid modelId);
    }


    /// <summary>
    /// Each typed setter passes its value with a separate unit argument where the quantity has
    /// units, such as SetAngleValue(90.0, AngleUnit.AngleUnit_Degrees).
    /// </summary>
    [Guid(@"8BCCA074-D8D4-4EBB-85FF-E558DB1660ED")]
    [ComImport()]
    [TypeIdentifier()]
    public interface IProperty
    {
        /// <summary>
        /// The string setter marshals its argument as a BSTR, as do SetEnumerationValue and the
        /// Name getter.
        /// </summary>
        [DispId(1)]
        void SetDoubleValue([In()] System.Double value_);

        [DispId(2)]
        void SetStringValue([In(), MarshalAs(UnmanagedType.BStr)] string value_);

        void ReservedSlot3();
        void ReservedSlot4();

        /// <summary>
        /// The returned PropertyType names the kind of value the property holds; Double, String,
        /// Angle, Area, Boolean, Enumeration, Integer, Length, Mass and Volume each have a
        /// same-named setter in this interface.
        /// </summary>
        [DispId(5)]
        PropertyType Type
        {
            [DispId(5)]
            get;
        }

        void ReservedSlot6();
        void ReservedSlot7();
        void ReservedSlot8();
        void ReservedSlot9();

        [DispId(10)]
        string Name
        {
            [DispId(10)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Angle, area, length, mass and volume setters take the double first and the unit enum
        /// second, passed as its underlying Int32.
        /// </summary>
        [DispId(11)]
        void SetAngleValue([In()] System.Double value_, [In()] AngleUnit unit);

        [DispId(12)]
        void SetAreaValue([In()] System.Double value_, [In()] AreaUnit unit);

        [DispId(13)]
        void SetBooleanValue([In()] System.Boolean value_);

        [DispId(14)]
        void SetEnumerationValue([In(), MarshalAs(UnmanagedType.BStr)] string value_);

        [DispId(15)]
        void SetIntegerValue([In()] System.Int32 value_);

        [DispId(16)]
        void SetLengthValue([In()] System.Double value_, [In()] LengthUnit unit);

        void ReservedSlot17();

        [DispId(18)]
        void SetMassValue([In()] System.Double value_, [In()] MassUnit unit);

        [DispId(19)]
        void SetVolumeValue([In()] System.Double value_, [In()] VolumeUnit unit);
    }


    /// <summary>
    /// Contains looks a property up by Guid while GetS looks it up by a BSTR id string.
    /// </summary>
    [Guid(@"F8C7F785-4DA3-4F3F-BB0D-A6E41A5B86A2")]
    [ComImport()]
    [TypeIdentifier()]
    public interface IPropertyContainer
    {
        void ReservedSlot1();

        /// <summary>
        /// System.Boolean in a COM interface method is marshalled by default as a two-byte
        /// VARIANT_BOOL, not a four-byte BOOL.
        /// </summary>
        [DispId(2)]
        System.Boolean Contains([In()] System.Guid propertyId);

        /// <summary>
        /// Slot 1 is a placeholder, so Contains and GetS sit at slots 2 and 3.
        /// </summary>
        [DispId(3)]
        [return: MarshalAs(UnmanagedType.Interface)]
        IProperty GetS([In(), MarshalAs(UnmanagedType.BStr)] string propertyId);
    }


    /// <summary>
    /// PropertyCount is an Int32 and GetPropertyIdS takes an Int32 index, returning the id as a
    /// BSTR string.
    /// </summary>
    [Guid(@"58500A91-B7BB-4DFF-BA50-A46F28407954")]
    [ComImport()]
    [TypeIdentifier()]
    public interface IPropertyManager
    {
        void ReservedSlot1();
        void ReservedSlot2();

        [DispId(3)]
        System.Int32 PropertyCount
        {
            [DispId(3)]
            get;
        }

        void ReservedSlot4();
        void ReservedSlot5();
        void ReservedSlot6();
        void ReservedSlot7();
        void ReservedSlot8();

        /// <summary>
        /// Takes two Guids, a property id and an entity type, and returns a VARIANT_BOOL marshalled
        /// to bool.
        /// </summary>
        [DispId(9)]
        System.Boolean IsPropertyAssignedToType([In()] System.Guid propertyId, [In()] System.Guid entityType);

        void ReservedSlot10();
        void ReservedSlot11();

        /// <summary>
        /// Slots 10 and 11 are placeholders, placing this method at slot 12 as its DispId states.
        /// </summary>
        [DispId(12)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetPropertyIdS([In()] System.Int32 index);
    }

    /// <summary>
    /// IModelView derives from this interface, but in COM interop it does not inherit this vtable
    /// layout.
    /// </summary>
    [Guid("86AE7780-872D-421B-AEB4-A984A5A9AFC8")]
    [ComImport()]
    [TypeIdentifier()]
    public interface IView
    {
        void ReservedSlot1();

        [DispId(2)]
        ViewType Type
        {
            [DispId(2)]
            get;
        }
    }


    /// <summary>
    /// The enum's Int32 value is what crosses to the native setter, so each member must keep its
    /// numeric value.
    /// </summary>
    [TypeIdentifier(@"0EC5D324-8B9F-4D30-84ED-AB711618D1C1", @"Renga.LengthUnit")]
    public enum LengthUnit : int
    {
        LengthUnit_Unknown = 0,
        LengthUnit_Millimeters = 1,
        LengthUnit_Centimeters = 2,
        LengthUnit_Inches = 3,
        LengthUnit_Meters = 4,
    }

    [TypeIdentifier(@"0EC5D324-8B9F-4D30-84ED-AB711618D1C1", @"Renga.MassUnit")]
    public enum MassUnit : int
    {
        MassUnit_Unknown = 0,
        MassUnit_Grams = 1,
        MassUnit_Kilograms = 2,
        MassUnit_Tons = 3,
    }

    /// <summary>
    /// Values run from 0 to 11, and each must keep its number because the native getter returns it
    /// as an Int32.
    /// </summary>
    [TypeIdentifier(@"0EC5D324-8B9F-4D30-84ED-AB711618D1C1", @"Renga.PropertyType")]
    public enum PropertyType : int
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

    [TypeIdentifier(@"0EC5D324-8B9F-4D30-84ED-AB711618D1C1", @"Renga.VolumeUnit")]
    public enum VolumeUnit : int
    {
        VolumeUnit_Unknown = 0,
        VolumeUnit_Millimeters3 = 1,
        VolumeUnit_Centimeters3 = 2,
        VolumeUnit_Meters3 = 3,
    }

    /// <summary>
    /// The Type getter of IView returns one of these values, from 0 for undefined through 13.
    /// </summary>
    [TypeIdentifier(@"0EC5D324-8B9F-4D30-84ED-AB711618D1C1", @"Renga.ViewType")]
    public enum ViewType : int
    {
        ViewType_Undefined = 0,
        ViewType_ProjectExplorer = 1,
        ViewType_View3D = 2,
        ViewType_Level = 3,
        ViewType_Section = 4,
        ViewType_Facade = 5,
        ViewType_Drawing = 6,
        ViewType_Table = 7,
        ViewType_Schedule = 8,
        ViewType_SectionProfile = 9,
        ViewType_Assembly = 10,
        ViewType_PipeSystem = 11,
        ViewType_DuctSystem = 12,
        ViewType_ElectricalSystem = 13,
    }
}
