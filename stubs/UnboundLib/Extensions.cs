// Stand-in for UnboundLib's extension and utility namespaces, so the plug-ins run without it.
// The project imports these namespaces but calls nothing in them, so each holds only the library's class of that
// name, empty, for the `using` lines to resolve.

namespace UnboundLib.Extensions
{
    public static class ExtensionMethods { }
}

namespace UnboundLib.Utils
{
    public static class CardManager { }
}
