// Stand-in for More Effective Coroutines (MEC): src only imports the namespace.
namespace MEC
{
    public static class Timing { }
}
