// Stand-in: the host's id tables (object types, parameters, quantities, meshes and grid types),
// with the names the code uses. The values are this stand-in's own: each Guid is derived from its
// table and name, so the in-memory host and its callers agree on them.

namespace Renga
{
    public static class MeshTypes
    {
        public static readonly Guid DoorLining = new Guid("E4510438-8B53-5EDC-BE7C-9E92E9C804D6");
        public static readonly Guid DoorPanel = new Guid("208FAD9D-6BED-5685-9719-6618622D61D9");
        public static readonly Guid DoorPlatband = new Guid("776CADF0-6D5C-5177-9535-BB06CF7859C1");
        public static readonly Guid DoorReveal = new Guid("5C29F1DD-7D03-5AF6-8DAB-803693155BB6");
        public static readonly Guid DoorThreshold = new Guid("026A7D4D-4601-5A49-980A-B6DEF372BEDB");
        public static readonly Guid DoorTransom = new Guid("EFB0E237-D7AB-500D-82C1-A52F7EAB8DE7");
        public static readonly Guid Undefined = new Guid("8A3209CA-D14F-53FD-8F3D-053952ADE803");
        public static readonly Guid WindowOutwardSill = new Guid("269BC651-56AD-5379-A149-E88C529621FF");
        public static readonly Guid WindowPanel = new Guid("18291809-0DD0-5E64-BD9B-6BC45C84CC81");
        public static readonly Guid WindowReveal = new Guid("FCCFBBBF-F6FA-5A19-820F-DD67E2CD9AC1");
        public static readonly Guid WindowSill = new Guid("D188AC10-2EB6-5C09-8FD3-F23465279845");
    }

    public static class ObjectTypes
    {
        public static readonly Guid ModelText = new Guid("da557027-f243-4331-bb5b-853abc437cd7"); // 010 names this value
        public static readonly Guid AssemblyInstance = new Guid("88CF8088-83D3-5D69-AF85-503BA61D16CC");
        public static readonly Guid Beam = new Guid("A8BF5A67-1092-568A-896B-CB5D64665DD7");
        public static readonly Guid Column = new Guid("C6D16D29-EEDD-5FA3-B4C7-7B93008B6122");
        public static readonly Guid Door = new Guid("59BF2A4E-0306-52F9-B993-804F7586DFC7");
        public static readonly Guid Duct = new Guid("3CF26EA0-20D0-593E-A5A4-F9C90B3D9526");
        public static readonly Guid ElectricDistributionBoard = new Guid("7EF05264-B538-5FBC-A844-84509521F365");
        public static readonly Guid Element = new Guid("BB31F3E4-F0FA-5A81-978E-59B5E53D156E");
        public static readonly Guid Elevation = new Guid("BA680C73-BF10-577F-B47C-939D6FB7C92A");
        public static readonly Guid Floor = new Guid("2DC33A9F-56CB-5F22-9EA0-D13BFF404954");
        public static readonly Guid Level = new Guid("438EADAC-4278-5B32-ACE2-795D1715A434");
        public static readonly Guid LightingFixture = new Guid("DA34AEEC-FB72-5545-BD37-0B2301FA9D90");
        public static readonly Guid Line3D = new Guid("A3416A2C-D768-554E-B900-7303EDB79973");
        public static readonly Guid LineElectricalCircuit = new Guid("794BEB2F-1A99-59A1-850C-7D91A18E673B");
        public static readonly Guid Pipe = new Guid("47B3FE2E-8610-543D-AE2B-AF2790A3721F");
        public static readonly Guid Plate = new Guid("DB23737A-A78C-5316-99FA-1DE3C201D206");
        public static readonly Guid Railing = new Guid("430C4A73-0B13-5D9A-BA8E-07B78D7E2C88");
        public static readonly Guid Ramp = new Guid("FE07C7F1-FF99-52F9-B083-12020E53E5EF");
        public static readonly Guid Roof = new Guid("FE583080-8995-5CA4-9267-B9FCD545A87C");
        public static readonly Guid Room = new Guid("86814A61-4D28-58F2-A7DC-3D3876A1491E");
        public static readonly Guid Route = new Guid("07635306-03C8-56F1-BB10-EEB3CE38B02F");
        public static readonly Guid Stair = new Guid("3C4D32A4-9A11-52A0-AC21-B3FE7D5BACB2");
        public static readonly Guid Wall = new Guid("7C23C11E-801C-5BA7-B3F5-432A0242BF98");
        public static readonly Guid Window = new Guid("67EB68C1-6E96-5F73-89A9-E74846148DD6");
        public static readonly Guid WiringAccessory = new Guid("B44923B5-161B-5081-AD5A-25C415262B66");
        public static readonly Guid Equipment = new Guid("4922C18F-2D8E-591E-AE6F-F846F289A266");
        public static readonly Guid Hatch = new Guid("00BAA61C-97EB-504B-AD5F-E2CE84B7CFFD");
        public static readonly Guid MechanicalEquipment = new Guid("9A90305C-94CA-515D-AFDE-261C61428BAB");
        public static readonly Guid Opening = new Guid("8B80A2D5-4F04-558D-AF2F-181672ACDF27");
        public static readonly Guid PlumbingFixture = new Guid("7FD1973F-B439-5C55-AA71-7175EAA8BA3C");
    }

    public static class ParameterIds
    {
        public static Guid AirAccessoryStyleId { get; } = new Guid("7B687F7A-9E24-56A8-BA1C-DC9D239208F1");
        public static Guid AirEquipmentStyleId { get; } = new Guid("05AA829A-8369-585F-B01A-6BF15B4B8A88");
        public static Guid AssemblyId { get; } = new Guid("4754159E-C28E-5D58-A98F-97F886772BB7");
        public static Guid BeamStyleId { get; } = new Guid("60A45967-F5E3-5E27-AC7E-7364DBDE16C5");
        public static Guid BuildingElementStyleId { get; } = new Guid("3CB0DA1A-D9F5-5063-B2CE-00E396B35E1B");
        public static Guid ColumnStyleId { get; } = new Guid("7175872D-11F2-5C5E-9F8C-D91C7899F92B");
        public static Guid DistributionBoardStyleId { get; } = new Guid("B9FCB948-6CD4-5BF4-8FF2-4AF573053116");
        public static Guid DoorStyleId { get; } = new Guid("47741502-7C10-5168-A906-672B8F6DA9E8");
        public static Guid LayeredMaterialStyleId { get; } = new Guid("BF4A2884-0DE2-530B-928A-EC171FCB4FEC");
        public static Guid LevelId { get; } = new Guid("B2B0153A-9492-5FBF-8AE0-C36D5371EC2F");
        public static Guid LightingFixtureStyleId { get; } = new Guid("A91F2497-D7DC-5EB7-B87A-908A6E447A77");
        public static Guid LineElectricalCircuitStyleId { get; } = new Guid("DF38B2E0-BB72-5E7B-83F2-EC6A382DC425");
        public static Guid MaterialStyleId { get; } = new Guid("8F0154BC-1C25-58DE-950F-EBC54F454905");
        public static Guid MepEquipmentStyleId { get; } = new Guid("2C0B5B03-533B-5184-B3FB-4EB5B36E0E5C");
        public static Guid MepPipeStyleId { get; } = new Guid("8C4FB42A-A264-5641-B63F-19ECC0EF2D34");
        public static Guid MepSystemStyleId { get; } = new Guid("446E90E4-612F-5BF8-9B5D-7584D8799D1D");
        public static Guid PipeAccessoryStyleId { get; } = new Guid("EFFAAA38-A196-58AC-AD8A-11C9F2DFFD97");
        public static Guid PipeComponentStyleId { get; } = new Guid("EE5F097F-C450-5298-A720-DA261BD58B8F");
        public static Guid PlateProfileStyleId { get; } = new Guid("225EC289-EAB6-5FB0-A674-D80C8712EF69");
        public static Guid PlumbingFixtureStyleId { get; } = new Guid("3E1E648A-E7C4-58D3-99AF-E62C128C4D9E");
        public static Guid ReinforcementStyleId { get; } = new Guid("1051117D-3259-560E-A0EC-ED4B471604C1");
        public static Guid ReinforcementUnitStyleId { get; } = new Guid("A51B62F2-E245-5282-91D7-20DD38EDEFBE");
        public static Guid WindowStyleId { get; } = new Guid("F12BAE93-2391-5B7D-AEC7-AD250DCB9FA4");
        public static Guid WiringAccessoryStyleId { get; } = new Guid("BF3F353A-2BA3-54F0-BC87-5BA9B28C7FC9");
    }

    public static class QuantityIds
    {
        public static readonly Guid Area = new Guid("FF4DF3CA-502C-5875-8288-4B7571E25189");
        public static readonly Guid CrossSectionOverallHeight = new Guid("2E8B15EF-5E8C-520B-BD29-94A47F7DF3C2");
        public static readonly Guid CrossSectionOverallWidth = new Guid("CC4D8D48-3A89-52C9-A0A5-5602050B9F6F");
        public static readonly Guid GlazingArea = new Guid("59AE8BCB-B7AB-538D-8A16-4CE732D25AB5");
        public static readonly Guid GrossArea = new Guid("61744650-61AF-5F11-9654-88EB95E4D658");
        public static readonly Guid GrossCeilingArea = new Guid("CD1052A6-D8D8-5F4E-B9EE-888AF701E9B1");
        public static readonly Guid GrossCrossSectionArea = new Guid("8B35F3F8-1F15-542D-8708-4D2C5268350B");
        public static readonly Guid GrossFloorArea = new Guid("577008C6-16FB-5C17-BFE8-34EE96CB405D");
        public static readonly Guid GrossPerimeter = new Guid("49DB0BAA-0A6E-5702-8ECA-45C5BA816F32");
        public static readonly Guid GrossVolume = new Guid("1C231F02-DCA4-5C6F-937A-280A3717134B");
        public static readonly Guid GrossWallArea = new Guid("DC9E1B49-A206-523B-A727-5475DFB046FD");
        public static readonly Guid InnerSurfaceArea = new Guid("E8939CD1-823B-5E1D-A7F0-FE242BE5D281");
        public static readonly Guid InnerSurfaceExternalArea = new Guid("B464236E-CD89-5D7B-9467-846E2AC50320");
        public static readonly Guid InnerSurfaceInternalArea = new Guid("D4BC740C-28F0-57AC-B641-CEFD4EB1E98B");
        public static readonly Guid NetArea = new Guid("8461D219-DD7B-5899-A830-34728A1F17BD");
        public static readonly Guid NetCeilingArea = new Guid("94DD5970-9644-5177-B0D0-E3E10AF31B08");
        public static readonly Guid NetCrossSectionArea = new Guid("47E7DA9E-42D0-5E1F-A065-B2CEDFB76631");
        public static readonly Guid NetFloorArea = new Guid("3E974451-F93B-554F-A349-F874F1364EFF");
        public static readonly Guid NetFootprintArea = new Guid("1DA37367-F29E-5535-9752-822D58394E2A");
        public static readonly Guid NetMass = new Guid("495A5478-4318-5E1C-9DD3-1BED81ABE9CC");
        public static readonly Guid NetPerimeter = new Guid("4E72FA2D-9653-5321-8B2F-2A5D0C72B4DE");
        public static readonly Guid NetSideArea = new Guid("D20E4C39-3634-510C-B78A-4C0AC6E84978");
        public static readonly Guid NetVolume = new Guid("FC64358A-3D00-5FFF-B338-79140A1B3F92");
        public static readonly Guid NetWallArea = new Guid("87FED0B7-915C-5423-AB22-6E50ACF6CB00");
        public static readonly Guid NominalArea = new Guid("D5E79630-FA37-5618-AB0E-1B503ADDF316");
        public static readonly Guid NominalHeight = new Guid("92E45E4B-5A78-552F-93F9-08823DD1589E");
        public static readonly Guid NominalLength = new Guid("9A47B222-2298-5BEB-835A-29855E4DAB00");
        public static readonly Guid NominalThickness = new Guid("64901B15-02C7-54C6-9FBE-AF0CCE52A5A4");
        public static readonly Guid NominalWidth = new Guid("4869C065-1805-5E33-9B59-40216F3F8210");
        public static readonly Guid NumberOfRiser = new Guid("1FB53853-C4A8-5EC5-A53E-7CE345B65D6D");
        public static readonly Guid NumberOfTreads = new Guid("DC9E9730-E3C3-5216-A006-E82A775CC9A9");
        public static readonly Guid OuterSurfaceArea = new Guid("2733E230-2AF7-538C-969F-693DFF6C3093");
        public static readonly Guid OverallDepth = new Guid("55F7F653-B8D7-5E8F-B520-5EBF0CD50CFD");
        public static readonly Guid OverallHeight = new Guid("4A23046C-02D0-5A06-B59B-478956DAE534");
        public static readonly Guid OverallLength = new Guid("E3214CDD-3D6D-5462-8334-5E4403E59878");
        public static readonly Guid OverallWidth = new Guid("CB70F41E-47A6-5DA4-98CD-0E8A68E3B785");
        public static readonly Guid Perimeter = new Guid("E821577B-5CC7-50A6-B467-5BF4F8D4F64E");
        public static readonly Guid RelativeObjectBaselineBottomElevation = new Guid("0B6579CA-120F-5681-8CDC-60324E9097EA");
        public static readonly Guid RelativeObjectBaselineTopElevation = new Guid("85364C04-4AC2-52A7-AA66-4B6088331843");
        public static readonly Guid RelativeObjectBottomElevation = new Guid("383E70B0-C9DF-5D21-889F-45D64A37DD50");
        public static readonly Guid RelativeObjectTopElevation = new Guid("6F8D9717-D891-596E-BDAC-E59F414FA750");
        public static readonly Guid RiserHeight = new Guid("A8EAB496-54E5-5C10-87EF-CC506C951792");
        public static readonly Guid SlopeAngle = new Guid("C111B934-DBEC-5CDF-9FC6-DC5CD6C62923");
        public static readonly Guid TotalRebarLength = new Guid("7D2DBCE8-2158-5A51-93E9-F77A0557CA12");
        public static readonly Guid TotalRebarMass = new Guid("4DA0086B-F910-50C8-A97C-672C4572C511");
        public static readonly Guid TotalSurfaceArea = new Guid("B5931838-8665-53ED-8E2D-E3A41789262A");
        public static readonly Guid TreadLength = new Guid("A36951F3-D71C-56F7-A1AE-D7139F7E3940");
        public static readonly Guid Volume = new Guid("7E1CF688-585C-595E-94A3-93524E331E39");
    }

    /// <summary>
    /// Grid types per object kind, as enums over IGrid.GridType; 0 is Undefined.
    /// </summary>
    public static class GridTypes
    {
        public enum Column
        {
            Undefined = 0,
            Bottom = 1,
            Cut = 2,
            Side = 3,
            Top = 4,
        }
        public enum Door
        {
            Undefined = 0,
            Doorlining = 1,
            Frame = 2,
            Glass = 3,
            Platband = 4,
            Reveal = 5,
            Solid = 6,
            Threshold = 7,
        }
        public enum Wall
        {
            Undefined = 0,
            BackSide = 1,
            Bottom = 2,
            Cut = 3,
            FirstButt = 4,
            FrontSide = 5,
            Reveal = 6,
            SecondButt = 7,
            Top = 8,
        }
        public enum Window
        {
            Undefined = 0,
            Frame = 1,
            Glass = 2,
            Outwardsill = 3,
            Reveal = 4,
            Sill = 5,
        }
    }
}
