/*
 * Pairs an instance, typed as one exit point interface, with its module name and assembly
 * location. ToString gives the name, so formatting a module prints its name.
 */
namespace SelraNia.Common.ExitPoints
{
    public class ExitPointModule<T> : IExitPointModule<T>
    {
        public ExitPointModule(string name, string location, T instance)
        {
            Name = name;
            Location = location;
            Instance = instance;
        }

        public string Name { get; private set; }

        public string Location { get; private set; }

        public T Instance { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }
}
