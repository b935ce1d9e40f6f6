/*
 * Internal copy of the attribute that marks a method the runtime runs when the module loads.
 */
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}
