/*
 * Extends the linker's LinkContext with engine-stripping state and one shared UnityAnnotations,
 * and exposes LinkerOptions flags as properties. UnityAnnotations is a single set of everything
 * marking reached; SweepStep relies on it to decide what to remove.
 */
using System.Collections.Generic;
using Mono.Linker;
using NiceIO;
using AlreTro.EngineStripping;

namespace AlreTro
{
    public class UnityLinkContext : LinkContext
    {
        public UnityLinkContext()
        {
            EngineStripping = new EngineStrippingContext(this);
            Annotations = new UnityAnnotations(this);
        }

        public EngineStrippingContext EngineStripping { get; }
        public UnityAnnotations Annotations { get; }

        public bool KeepUsedAttributeTypesOnly => LinkerOptions.KeepUsedAttributeTypesOnly;
        public bool DisableRequiredByNativeForFieldsAndProperties => LinkerOptions.DisableRequiredByNativeForFieldsAndProperties;
        public bool KeepOverloadsOfRequiredByNative => LinkerOptions.KeepOverloadsOfRequiredByNative;
        public bool DisableEngineModuleSupport => LinkerOptions.DisableEngineModuleSupport;
        public bool EnableEngineModuleStripping => LinkerOptions.EnableEngineModuleStripping;
        /// <summary>
        /// This is null when the option is null, because ToNPath passes null through.
        /// </summary>
        public NPath EngineModulesAssetFile => LinkerOptions.EngineModulesAssetFile.ToNPath();
    }

    /// <summary>
    /// What the marking found: the marked types, members and custom attributes, and the engine modules' annotations.
    /// </summary>
    public class UnityAnnotations
    {
        /// <summary>
        /// Types, members and custom attributes all share this one set. Mark returns false for an
        /// item seen before, so callers can stop at items they have already handled.
        /// </summary>
        readonly HashSet<object> _marked = new HashSet<object>();

        internal UnityAnnotations(UnityLinkContext context)
        {
            EngineStripping = new EngineStrippingAnnotations(context);
        }

        internal EngineStrippingAnnotations EngineStripping { get; }

        // Returns false when the item was marked already.
        public bool Mark(object item) => _marked.Add(item);

        /// <summary>
        /// Null is never marked. For example, a property with no setter has a null SetMethod, which
        /// reads as unmarked.
        /// </summary>
        public bool IsMarked(object item) => item != null && _marked.Contains(item);
    }
}
