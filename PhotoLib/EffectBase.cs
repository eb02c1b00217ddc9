/*
 * Defines named image effects that build their WPF Effect on first use, and registers each effect
 * type under its name so it can later be recreated from that name through CreateFromName.
 * Registration happens in the base constructor, so a name is known only after some instance of
 * that type has been constructed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Effects;

namespace PhotoLib
{
    public interface IEffect
    {
        string Name { get; }
        System.Windows.Media.Effects.Effect Effect { get; }
    }

    public abstract class EffectBase : IEffect
    {
        /// <summary>
        /// Shared by all effect types; the first type constructed with a given name keeps it, and
        /// later types using the same name are ignored.
        /// </summary>
        static Dictionary<string, Type> sEffects = new Dictionary<string, Type>();
        Effect effect = null;


        protected abstract Effect CreateSelf();

        public EffectBase(string name)
        {
            this.Name = name;


            if (!sEffects.ContainsKey(name))
            {
                sEffects.Add(name, GetType());
            }
        }

        public string Name
        {
            get;
            private set;
        }

        public Effect Effect
        {
            get
            {
                // Caches the created Effect, but EffectNone returns null, so for it CreateSelf
                // runs again on every access.
                if (effect == null)
                {
                    effect = CreateSelf();
                }
                return effect;
            }
        }

        public static IEffect CreateFromType(Type t)
        {
            // Requires a public parameterless constructor on the type.
            return (IEffect) t.GetConstructor(Type.EmptyTypes).Invoke(null);
        }

        public static IEffect CreateFromName(string effectName)
        {
            if (string.IsNullOrWhiteSpace(effectName))
            {
                // A blank name falls back to EffectNone's "--", and constructing EffectNone here
                // also registers it.
                effectName = new EffectNone().Name;
            }

            if (sEffects.ContainsKey(effectName))
            {
                return EffectBase.CreateFromType(sEffects[effectName]);
            }

            // Returns null for any name that no constructed instance has registered yet.
            return null;
        }
    }

    public class EffectNone : EffectBase
    {
        public EffectNone()
            : base("--")
        {
        }

        protected override Effect CreateSelf()
        {
            return null;
        }
    }
}
