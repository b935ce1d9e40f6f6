namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    /// Specifies that the attributed constructor sets all required members of the current type,
    /// so callers do not need to set any required members themselves.
    /// </summary>
    [ExcludeFromCodeCoverage]
    [AttributeUsage(AttributeTargets.Constructor, Inherited = false, AllowMultiple = false)]
    internal sealed class SetsRequiredMembersAttribute : Attribute
    {
    }
}
