namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>
    ///     Specifies that the method or constructor sets all required members for the
    ///     current type, and callers do not need to set any required members themselves.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor, AllowMultiple = false, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class SetsRequiredMembersAttribute : Attribute
    {
        /// <summary>
        /// Marks constructors that set every required member, so callers need not set them in an
        /// object initializer.
        /// </summary>
        public SetsRequiredMembersAttribute()
        {
        }
    }
}
