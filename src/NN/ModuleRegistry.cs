using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Axiom.NN;

/// <summary>
/// Maps a module kind (its type name) to the functions that build the module from a
/// <see cref="ModuleSpec"/> and describe a module as one.
/// </summary>
/// <remarks>
/// A kind registers itself from its type's static constructor, so it is known once the type has been
/// touched; <see cref="Build"/> touches the type itself when a spec names a kind not seen yet.
/// </remarks>
public static class ModuleRegistry
{
    private static readonly ConcurrentDictionary<string, (Func<ModuleSpec, Module> Build, Func<Module, ModuleSpec> Describe)> Kinds =
        new(StringComparer.Ordinal);

    /// <summary>Registers how to build and describe modules of <paramref name="kind"/>.</summary>
    /// <exception cref="ArgumentException"><paramref name="kind"/> is already registered.</exception>
    public static void Register(string kind, Func<ModuleSpec, Module> build, Func<Module, ModuleSpec> describe)
    {
        ArgumentException.ThrowIfNullOrEmpty(kind);
        ArgumentNullException.ThrowIfNull(build);
        ArgumentNullException.ThrowIfNull(describe);
        if (!Kinds.TryAdd(kind, (build, describe)))
        {
            throw new ArgumentException($"ModuleRegistry already has a kind '{kind}'.", nameof(kind));
        }
    }

    /// <summary>Describes <paramref name="module"/> as a spec that <see cref="Build"/> turns back into an equal module.</summary>
    /// <exception cref="ArgumentException">The module's type registers no kind.</exception>
    public static ModuleSpec Describe(Module module)
    {
        ArgumentNullException.ThrowIfNull(module);
        string kind = module.GetType().Name;

        // The module exists, so its static constructor has run: a kind missing now is never registered.
        if (!Kinds.TryGetValue(kind, out var entry))
        {
            throw new ArgumentException($"ModuleRegistry has no kind '{kind}': that module type cannot be described.", nameof(module));
        }

        return entry.Describe(module);
    }

    /// <summary>Builds a new module from <paramref name="spec"/>.</summary>
    /// <exception cref="ArgumentException">No module type registers the spec's kind.</exception>
    public static Module Build(ModuleSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (!Kinds.TryGetValue(spec.Kind, out var entry))
        {
            // A type not touched yet has not run its static constructor, so run it and look again.
            foreach (Type type in ModuleTypesNamed(spec.Kind))
            {
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            }

            if (!Kinds.TryGetValue(spec.Kind, out entry))
            {
                throw new ArgumentException(
                    $"ModuleRegistry has no kind '{spec.Kind}': no loaded Module type of that name registers it.", nameof(spec));
            }
        }

        return entry.Build(spec);
    }

    private static IEnumerable<Type> ModuleTypesNamed(string name)
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type?[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                // Types that failed to load cannot be modules we need; keep the ones that loaded.
                types = exception.Types;
            }

            foreach (Type? type in types)
            {
                if (type is not null && type.Name == name && typeof(Module).IsAssignableFrom(type))
                {
                    yield return type;
                }
            }
        }
    }
}
