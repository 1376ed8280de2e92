using System;
using SelraNia.Common.Logging;
using SelraNia.Server.Logic;

namespace SelraNia.Server.Logic
{
    /// <summary>
    /// Should be implemented by plug-ins that are suppose to disable client of particular version.
    /// </summary>
    public interface IClientCompatibility
    {
        /// <summary>
        /// Gets version of supported client.
        /// </summary>
        Version SupportedVersion { get; }

        /// <summary>
        /// Check whether current client meets plug-in requirements.
        /// Plugin should throw exception if it doesn't meet the requirement or return exception.
        /// </summary>
        /// <param name="throwIfInvalid"></param>
        /// <returns>Client compatibility exception, of null if there is no compatibility issue.</returns>
        Exception ValidateCurrent(bool throwIfInvalid);

    }
}
