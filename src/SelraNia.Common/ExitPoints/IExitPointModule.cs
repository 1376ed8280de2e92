namespace SelraNia.Common.ExitPoints
{
    /// <summary>One loaded module of the exit point <typeparamref name="T"/>.</summary>
    public interface IExitPointModule<T>
    {
        /// <summary>The module's name (the configured name, or its class name).</summary>
        string Name { get; }

        /// <summary>Where the module's code was loaded from.</summary>
        string Location { get; }

        T Instance { get; }
    }
}
