// Stand-in for UnboundLib's extension and utility namespaces, so the plug-ins run without it.
// The project imports these namespaces but calls nothing in them, so each holds one empty type of this stand-in's
// own, only for the `using` lines to resolve.

namespace UnboundLib.Extensions
{
    static class UsingLineOnly { }
}

namespace UnboundLib.Utils
{
    static class UsingLineOnly { }
}
