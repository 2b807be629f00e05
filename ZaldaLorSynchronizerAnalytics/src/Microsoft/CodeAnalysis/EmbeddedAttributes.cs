namespace Microsoft.CodeAnalysis
{
    /// <summary>
    /// This attribute is needed to properly run analysers and source generator which use this library.
    /// Error message without it: Assembly copy 'bin\Release\ZaldaLor.Synchronizer.Analytics.dll' used
    /// for analysis could not be found in NuGet package 'ZaldaLor.Synchronizer.Analytics' located
    /// in its 'analyzers/dotnet' directory. Skipping analysis from this package.
    /// <see href="https://stackoverflow.com/a/68164587"/>
    /// </summary>
    internal sealed class EmbeddedAttribute : System.Attribute
    {
    }
}

#pragma warning disable IDE0130
namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// This attribute is needed to properly run analysers and source generator which use this library.
    /// See <see href="https://github.com/dotnet/roslyn/issues/58415"/> and 
    /// <see href="https://github.com/dotnet/roslyn/issues/55753"/> for details.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed partial class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;
        /// <summary>
        /// A single byte is stored as a one-element flags array.
        /// </summary>
        public NullableAttribute(byte ac) => NullableFlags = new byte[] { ac };
        public NullableAttribute(byte[] ac) => NullableFlags = ac;
    }

    /// <summary>
    /// This attribute is needed to properly run analysers and source generator which use this library.
    /// See <see href="https://github.com/dotnet/roslyn/issues/58415"/> and 
    /// <see href="https://github.com/dotnet/roslyn/issues/55753"/> for details.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate,
        AllowMultiple = false,
        Inherited = false)]
    internal sealed partial class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;
        public NullableContextAttribute(byte ac) => Flag = ac;
    }
}
#pragma warning restore IDE0130 // Namespace does not match folder structure
