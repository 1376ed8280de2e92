/*
 * Lazily creates one process-wide ILoginValidator. The class is chosen by the "Validator" setting
 * under "SelraNia.UserImport", which defaults to AzManValidator. It is instantiated by name from
 * this namespace, and later calls reuse the same object.
 */
using System;
using SelraNia.Common.Config;
using SelraNia.Common.Logging;
using SelraNia.Shared.Resources;
using Messages = SelraNia.Shared.Resources.Messages;

namespace SelraNia.Server.Logic.PrincipalValidators
{
    public static class LoginValidator
    {
        public static ILoginValidator Current
        {
            get
            {
                // The unlocked check is a fast path; CreateValidator repeats it under the lock, so
                // concurrent first callers build only one validator.
                if (currentValidator == null)
                {
                    CreateValidator();
                }
                return currentValidator;
            }
        }

        private const string VALIDATOR_NAMESPACE = "SelraNia.Server.Logic.PrincipalValidators.";
        private const string DEFAULT_VALIDATOR = "AzManValidator";

        private static object syncRoot = new object();
        private static ILoginValidator currentValidator = null;

        private static void CreateValidator()
        {
            lock (syncRoot)
            {
                if (currentValidator == null)
                {
                    string principalValidator = GlobalSettings.ServerSettings["SelraNia.UserImport"].AsString("Validator", DEFAULT_VALIDATOR);
                    // Reached when the setting is present but empty.
                    if (string.IsNullOrEmpty(principalValidator))
                    {
                        string message = string.Format(
                            Messages.Errors.ErrorPrincipalNoLoginValidatorSpecified,
                            "SelraNia.UserImport",
                            "Validator"
                        );
                        Log.GetLog().Error(message);
                        throw new Exception(message);
                    }

                    try
                    {
                        // A null assembly name makes Activator search the executing assembly. A
                        // setting of "DatabaseValidator" resolves to
                        // "SelraNia.Server.Logic.PrincipalValidators.DatabaseValidator".
                        System.Runtime.Remoting.ObjectHandle handle = Activator.CreateInstance(null, VALIDATOR_NAMESPACE + principalValidator);
                        currentValidator = (ILoginValidator)handle.Unwrap();
                        return;
                    }
                    catch (Exception ex)
                    {
                        const string message = "Failed to initialize principal validator. See log for more deatils.";
                        Log.GetLog().Error(message, ex);
                        // Any failure, including a constructor throwing (AzManValidator with no
                        // domain), lands here. The cause is only logged, and currentValidator
                        // stays null, so the next access tries again.
                        throw new Exception(message);
                    }
                }
            }
        }
    }
}
