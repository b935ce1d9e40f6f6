#nullable enable
namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>Specifies that when a method returns the specified <see cref="ReturnValue" />, the parameter may be null even if the corresponding type disallows it.</summary>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class MaybeNullWhenAttribute : Attribute
    {
        /// <summary>Initializes a new instance of the <see cref="MaybeNullWhenAttribute" /> class with the specified parameter value.</summary>
        /// <param name="returnValue">The return value condition. If the method returns this value, the associated parameter may be <see langword="null" />.</param>
        public MaybeNullWhenAttribute(bool returnValue)
        {
            // Nullable analysis compares the method's bool result with this value; when they
            // match, the argument may be null after the call.
            ReturnValue = returnValue;
        }

        /// <summary>Gets the return value condition.</summary>
        /// <returns>The return value condition. If the method returns this value, the associated parameter may be <see langword="null" />.</returns>
        public bool ReturnValue { get; }
    }
}
