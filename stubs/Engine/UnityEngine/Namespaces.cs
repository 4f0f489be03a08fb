// Engine stand-in: namespaces of the engine that scripts import and take nothing from (a namespace is seen by other assemblies only through a type in it).
namespace UnityEngine.Assertions
{
    internal static class NamespaceMarker
    {
    }
}

namespace UnityEngine.Rendering
{
    internal static class NamespaceMarker
    {
    }
}

namespace UnityEngine.Purchasing
{
    internal static class NamespaceMarker
    {
    }
}

namespace UnityEngine.Serialization
{
    internal static class NamespaceMarker
    {
    }
}
