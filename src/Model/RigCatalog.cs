/*
 * Maps lookup keys to rig factory delegates; invoking an entry runs the named builder, and the two
 * dog keys share one builder that takes a flag.
 */
using System;
using System.Collections.Generic;

// Name -> builder.
namespace SukunaMod.Model
{
    public static class RigCatalog
    {
        /// <summary>
        /// Keys use the default case-sensitive string comparer.
        /// </summary>
        public static readonly Dictionary<string, Func<Rig>> All = new Dictionary<string, Func<Rig>>
        {
            ["gojo"] = CharacterRigs.Gojo,
            ["sukuna"] = CharacterRigs.Sukuna,
            ["megumi"] = CharacterRigs.Megumi,
            ["mahoraga"] = CharacterRigs.Mahoraga,
            ["dog_white"] = () => BeastRigs.Dog(true),
            ["dog_black"] = () => BeastRigs.Dog(false),
            ["nue"] = BeastRigs.Nue,
            ["toad"] = BeastRigs.Toad,
            ["elephant"] = BeastRigs.Elephant,
            ["serpent"] = BeastRigs.SerpentHead,
            ["ox"] = BeastRigs.Ox,
            ["tiger"] = BeastRigs.Tiger,
            ["deer"] = BeastRigs.Deer,
            ["rabbit"] = BeastRigs.Rabbit,
            ["shrine"] = ShrineRig.Build,
        };
    }
}
