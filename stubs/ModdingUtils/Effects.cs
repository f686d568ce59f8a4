// Stand-in for ModdingUtils' effect and extension namespaces, so the plug-ins run without it.
// The project imports these namespaces but calls nothing in them and subclasses no effect, so each holds only
// the library's class of that name, empty, for the `using` lines to resolve.

namespace ModdingUtils.RoundsEffects
{
    public static class RoundsEffects { }
}

namespace ModdingUtils.Extensions
{
    public static class CharacterStatModifiersExtension { }
}
