using Axiom.Core;

namespace Axiom.NN;

/// <summary>
/// The base of every network part: it owns the sub-modules, parameters and buffers it registers,
/// keeps them in registration order, and carries the training/inference switch down to them.
/// </summary>
public abstract class Module : IDisposable
{
    // One list per kind, so each keeps its registration order; one set of names across all
    // three, so a parameter cannot shadow a sub-module of the same name.
    private readonly List<(string Name, Module Module)> modules = [];
    private readonly List<(string Name, Parameter Parameter)> parameters = [];
    private readonly List<(string Name, Tensor Buffer)> buffers = [];
    private readonly HashSet<string> names = new(StringComparer.Ordinal);
    private bool disposed;

    /// <summary>Gets whether the module is in training mode; a new module is.</summary>
    public bool Training { get; private set; } = true;

    /// <summary>Runs the module on one input.</summary>
    /// <exception cref="NotSupportedException">The module does not define a single-input forward pass.</exception>
    public virtual Tensor Forward(Tensor input) =>
        throw new NotSupportedException($"{GetType().Name} does not define Forward(Tensor).");

    /// <summary>Gives the shape that <see cref="Forward"/> returns for an input of <paramref name="inputShape"/>.</summary>
    /// <exception cref="NotSupportedException">The module does not report output shapes.</exception>
    public virtual Shape OutputShape(Shape inputShape) =>
        throw new NotSupportedException($"{GetType().Name} does not define OutputShape(Shape).");

    /// <summary>Switches this module and every registered module, recursively, to training mode.</summary>
    public void Train() => SetTraining(true);

    /// <summary>Switches this module and every registered module, recursively, to inference mode.</summary>
    public void Eval() => SetTraining(false);

    /// <summary>Disposes every registered module, parameter tensor and buffer.</summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        foreach (var (_, module) in modules)
        {
            module.Dispose();
        }

        foreach (var (_, parameter) in parameters)
        {
            parameter.Value.Dispose();
        }

        foreach (var (_, buffer) in buffers)
        {
            buffer.Dispose();
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>Registers a sub-module under <paramref name="name"/> and returns it.</summary>
    /// <exception cref="ArgumentException"><paramref name="name"/> is already registered on this module.</exception>
    protected T RegisterModule<T>(string name, T module)
        where T : Module
    {
        ArgumentNullException.ThrowIfNull(module);
        Claim(name);
        modules.Add((name, module));
        return module;
    }

    /// <summary>Registers a learnable parameter under <paramref name="name"/> and returns it.</summary>
    /// <exception cref="ArgumentException"><paramref name="name"/> is already registered on this module.</exception>
    protected Parameter RegisterParameter(string name, Parameter parameter)
    {
        ArgumentNullException.ThrowIfNull(parameter);
        Claim(name);
        parameters.Add((name, parameter));
        return parameter;
    }

    /// <summary>Registers a non-learnable tensor under <paramref name="name"/> and returns it.</summary>
    /// <exception cref="ArgumentException"><paramref name="name"/> is already registered on this module.</exception>
    protected Tensor RegisterBuffer(string name, Tensor buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        Claim(name);
        buffers.Add((name, buffer));
        return buffer;
    }

    private void Claim(string name)
    {
        ArgumentException.ThrowIfNullOrEmpty(name);
        if (!names.Add(name))
        {
            throw new ArgumentException($"{GetType().Name} already has a member registered as '{name}'.", nameof(name));
        }
    }

    private void SetTraining(bool training)
    {
        Training = training;
        foreach (var (_, module) in modules)
        {
            module.SetTraining(training);
        }
    }
}
