// Namespaces that src/ imports but takes no type from.
namespace Tools
{
}

namespace Json
{
}

namespace Database
{
}

namespace Assets.Scripts.Utility
{
}
