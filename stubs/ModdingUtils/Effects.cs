// Stand-in for ModdingUtils' effect and extension namespaces, so the plug-ins run without it.
// The project imports these namespaces but calls nothing in them and subclasses no effect, so each holds one empty
// type of this stand-in's own, only for the `using` lines to resolve.

namespace ModdingUtils.RoundsEffects
{
    static class UsingLineOnly { }
}

namespace ModdingUtils.Extensions
{
    static class UsingLineOnly { }
}
