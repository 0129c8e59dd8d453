/*
 * Fixed numbering 0 to 2 for the three studio geometry branches.
 */
namespace RenteVo.Export;

internal enum StudioGeometryBamBranch
{
    Constructions = 0,
    Controls = 1,
    Navigation = 2
}
