using System.Diagnostics.CodeAnalysis;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    ///     Used to indicate to the compiler that a method should be called
    ///     in its containing module's initializer.
    /// </summary>
    /// <remarks>
    ///     When one or more valid methods are annotated with this attribute, the compiler will emit a module initializer which calls
    ///     each of the annotated methods.
    ///     Source generators may prefer to use <see cref="ModuleInitializerAttribute" /> instead of a static constructor in order
    ///     to minimize the impact on startup time
    ///     and to avoid having a cctor show up in stack traces on runtimes that don't support <see cref="ModuleInitializerAttribute" />.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    [ExcludeFromCodeCoverage]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
        /// <summary>
        /// Lets the compiler emit module initializers on .NET Framework, which does not define this
        /// attribute; only the namespace and name matter to the compiler.
        /// </summary>
        public ModuleInitializerAttribute()
        {
        }
    }
}
