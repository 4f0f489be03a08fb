// Stand-in for packages that scripts import and take nothing from (localization, Facebook SDK, pomelo client): their namespaces only, each seen by other assemblies through a type in it.
namespace I2.Loc
{
    internal static class NamespaceMarker
    {
    }
}

namespace Facebook.Unity
{
    internal static class NamespaceMarker
    {
    }
}

namespace pomeloUnity.server
{
    internal static class NamespaceMarker
    {
    }
}
