/*
 * Holds a static read-only Unity Entities TypeRegistry, kept from stripping by Preserve.
 */
namespace Unity.Entities.CodeGeneratedRegistry
{
    [UnityEngine.Scripting.Preserve]
    public class AssemblyTypeRegistry
    {
        public static readonly Unity.Entities.TypeRegistry TypeRegistry;
    }
}
