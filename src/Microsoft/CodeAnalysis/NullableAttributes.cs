/*
 * Attribute types that carry nullability and ref-safety data as metadata. Each is internal and
 * sealed and only stores the value its constructor receives, and AttributeUsage allows it once per
 * target, not inherited.
 */
using System;

namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute
    {
        public EmbeddedAttribute() { }
    }
}

namespace System.Runtime.CompilerServices
{
#pragma warning disable 1591

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Parameter | AttributeTargets.ReturnValue | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableAttribute : Attribute
    {
        public readonly byte[] NullableFlags;

        /// <summary>
        /// The single-byte form is wrapped in a one-element array, so NullableFlags is read the
        /// same way as with the array form.
        /// </summary>
        public NullableAttribute(byte b) { this.NullableFlags = new byte[1] { b }; }
        /// <summary>
        /// The array is stored as given, not copied, so NullableFlags and the caller share one
        /// array.
        /// </summary>
        public NullableAttribute(byte[] b) { this.NullableFlags = b; }
    }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Method | AttributeTargets.Interface | AttributeTargets.Delegate, AllowMultiple = false, Inherited = false)]
    internal sealed class NullableContextAttribute : Attribute
    {
        public readonly byte Flag;

        public NullableContextAttribute(byte b) { this.Flag = b; }
    }

    /// <summary>
    /// This attribute can only be placed on a module.
    /// </summary>
    [AttributeUsage(AttributeTargets.Module, AllowMultiple = false, Inherited = false)]
    internal sealed class RefSafetyRulesAttribute : Attribute
    {
        public readonly int Version;

        public RefSafetyRulesAttribute(int version) { this.Version = version; }
    }

#pragma warning restore 1591
}
