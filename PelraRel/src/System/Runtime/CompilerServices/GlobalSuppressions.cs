using System.Diagnostics.CodeAnalysis;

[assembly: SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.Windows.MessageBox.#Show(System.String,System.String)"), SuppressMessage("Microsoft.Globalization", "CA1303:DoNotPassLiteralsAsLocalizedParameters", MessageId = "System.Windows.MessageBox.#Show(System.String,System.String,System.Windows.MessageBoxButton,System.Windows.MessageBoxImage)")]


// https://stackoverflow.com/questions/64749385/predefined-type-system-runtime-compilerservices-isreadonlyattribute-is-not-defi
// https://github.com/dotnet/roslyn/issues/2448
// https://github.com/dotnet/roslyn/issues/2448#issuecomment-398976072

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Indicates that the compiler should use "safe to escape" rules for parsing new scoped features in method signatures:
    /// 
    /// https://github.com/dotnet/csharplang/blob/main/proposals/csharp-11.0/low-level-struct-improvements.md
    /// </summary>
    /// <remarks>
    /// If a language version is selected where the new modifiers are not necessary, and might be an error
    /// (<see href="https://github.com/dotnet/csharplang/blob/main/proposals/csharp-11.0/low-level-struct-improvements.md#default-interface-methods">default interface methods</see>,
    /// for example), this attribute can be ignored.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        /// <summary>
        /// Set only by the constructor. AllowMultiple = false keeps one version per module.
        /// </summary>
        public readonly int Version;
        /// <summary>
        /// The compiler finds this type by full name and applies it to the module itself, passing
        /// the rules version. Keep the namespace, the name and this single int constructor
        /// unchanged.
        /// </summary>
        public RefSafetyRulesAttribute(int version)
        {
            this.Version = version;
        }
    }
}
