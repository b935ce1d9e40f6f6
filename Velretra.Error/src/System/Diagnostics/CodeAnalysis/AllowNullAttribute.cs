/*
 * Internal copy of the nullable-analysis attribute that lets a field, property or parameter accept
 * null.
 */
namespace System.Diagnostics.CodeAnalysis
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
    internal sealed class AllowNullAttribute : Attribute
    {
        public AllowNullAttribute() { }
    }
}
