// Stand-in for Unity IAP (billing), written from the project's callers: the namespaces that files import
// but take no type from (UnityEngine.Purchasing.Security, UnityEngine.Store, Stores). A namespace exists
// only while it holds a type, so each holds one internal placeholder.

namespace UnityEngine.Purchasing.Security
{
	internal static class NamespacePlaceholder { }
}

namespace UnityEngine.Store
{
	internal static class NamespacePlaceholder { }
}

namespace Stores
{
	internal static class NamespacePlaceholder { }
}
