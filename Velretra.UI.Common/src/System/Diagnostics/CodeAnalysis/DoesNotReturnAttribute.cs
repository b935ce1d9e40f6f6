namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    ///     Specifies that the method never returns under any circumstance.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class DoesNotReturnAttribute : Attribute
    {
    }
}
