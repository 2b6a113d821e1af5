// Stand-in for Esper's Sputnik Cheats: src only imports the namespace.
namespace Esper.SputnikCheats
{
    public static class CheatRegistry { }
}
