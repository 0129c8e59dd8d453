// Namespace Velveren.Shared: types shared by the tools are added here as the tools come in.
namespace Velveren.Shared
{
}
