/*
 * Defines an empty internal marker attribute in the framework namespace, warnings off.
 */
#pragma warning disable

namespace System.Runtime.CompilerServices
{
    internal sealed class IsReadOnlyAttribute : Attribute
    { 
        public IsReadOnlyAttribute() 
        { 
        } 
    }
}
