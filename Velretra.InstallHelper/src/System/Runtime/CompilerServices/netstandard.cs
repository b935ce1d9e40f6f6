#pragma warning disable

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Marks a module as compiled under a given ref safety rules version; only one per module.
    /// </summary>
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int @as)
        {
            this.Version = @as;
        }
    }

    /// <summary>
    /// Declared locally so the compiler can mark read-only references on this target framework.
    /// </summary>
    internal sealed class IsReadOnlyAttribute : Attribute
    { 
        public IsReadOnlyAttribute() 
        { 
        } 
    }
}
