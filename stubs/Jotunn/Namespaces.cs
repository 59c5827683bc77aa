// Stand-ins for Jotunn namespaces the plug-in imports (using directives) without using any of their
// types: Jotunn.Commands, Jotunn.Consts, Jotunn.Extensions, Jotunn.GUI. Each needs a type to exist.
namespace Jotunn.Commands
{
    internal static class NamespaceMarker { }
}

namespace Jotunn.Consts
{
    internal static class NamespaceMarker { }
}

namespace Jotunn.Extensions
{
    internal static class NamespaceMarker { }
}

namespace Jotunn.GUI
{
    internal static class NamespaceMarker { }
}
