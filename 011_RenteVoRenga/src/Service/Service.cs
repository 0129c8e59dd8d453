// Namespace RenteVo.Renga.Service: the start's own services that InitApp imports.
namespace RenteVo.Renga.Service
{
}
