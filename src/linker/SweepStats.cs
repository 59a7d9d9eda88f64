/*
 * Records what a sweep removed, grouped by assembly and then by type. Each removed member is a
 * ModifiedMember that holds its full name and a removed flag. ModifiedType extends ModifiedMember,
 * so types and members order the same way and a type carries its own removed fields and methods.
 * SweepStep fills these lists as it removes items and adds only assemblies that lost something.
 */
using System;
using System.Collections.Generic;

namespace AlreTro
{
    /// <summary>
    /// What the sweep removed: per assembly, each type that was removed or lost members, with its removed fields and methods.
    /// </summary>
    public class SweepStats
    {
        public List<ModifiedAssembly> Assemblies { get; } = new List<ModifiedAssembly>();

        public class ModifiedAssembly
        {
            public ModifiedAssembly(string name)
            {
                Name = name;
            }

            public string Name { get; }
            public List<ModifiedType> ModifiedTypes { get; } = new List<ModifiedType>();
        }

        // Sorted by Cecil's full name.
        public class ModifiedMember : IComparable
        {
            public ModifiedMember(string cecilFullName, bool removed)
            {
                CecilFullName = cecilFullName;
                Removed = removed;
            }

            public string CecilFullName { get; }
            public bool Removed { get; }

            /// <summary>
            /// The comparison is ordinal, so uppercase sorts before lowercase: "A.B" comes before
            /// "A.a" because 'B' (66) is below 'a' (97). Comparing with anything that is not a
            /// ModifiedMember throws InvalidCastException.
            /// </summary>
            public int CompareTo(object other) => string.CompareOrdinal(CecilFullName, ((ModifiedMember)other).CecilFullName);
        }

        public class ModifiedType : ModifiedMember
        {
            /// <summary>
            /// Removed true means the whole type went; false means the type stayed but lost fields
            /// or methods. The lists are stored as passed, not copied.
            /// </summary>
            public ModifiedType(string cecilFullName, bool removed, List<ModifiedMember> fields, List<ModifiedMember> methods) : base(cecilFullName, removed)
            {
                ModifiedFields = fields;
                ModifiedMethods = methods;
            }

            public List<ModifiedMember> ModifiedFields { get; }
            public List<ModifiedMember> ModifiedMethods { get; }
        }
    }
}
