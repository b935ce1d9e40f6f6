#nullable enable
namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>Specifies that when a method returns <see cref="ReturnValue" />, the parameter will not be null even if the corresponding type allows it.</summary>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class NotNullWhenAttribute : Attribute
    {
        /// <summary>Initializes a new instance of the <see cref="NotNullWhenAttribute" /> class with the specified return value condition.</summary>
        /// <param name="returnValue">The return value condition. If the method returns this value, the associated parameter will not be null.</param>
        public NotNullWhenAttribute(bool returnValue)
        {
            // When the method returns this value, nullable analysis treats the argument as
            // non-null afterward, e.g. a value obtained from a Try method returning true.
            ReturnValue = returnValue;
        }

        /// <summary>Gets the return value condition.</summary>
        /// <returns>The return value condition. If the method returns this value, the associated parameter will not be null.</returns>
        public bool ReturnValue { get; }
    }
}
