/*
 * Implements IPrincipalInfo by compiling PrincipalInfo.js through ScriptEngine and calling its
 * GetManagerEmailAddress function; a result that is not a string is returned as null. Unlike
 * CustomNameResolver, the script path is the fixed relative "..\ConfigTools\PrincipalInfo.js".
 */
namespace SelraNia.Server.Logic.UserResolver
{
    public class CustomPrincipalInfo : ScriptEngine, IPrincipalInfo
    {
        private sealed class MethodNames
        {
            public const string GetManagerEmailAddress = "GetManagerEmailAddress";
        }

        private const string scriptPath = @"..\ConfigTools\PrincipalInfo.js";
        private const string outputPath = @"C:\windows\temp\PrincipalInfo.js";

        public CustomPrincipalInfo()
            : base(scriptPath, outputPath)
        {
        }

        #region IPrincipalInfo Members

        public string GetManagerEmailAddress(string employeeEmailAddress)
        {
            object result = Invoke(MethodNames.GetManagerEmailAddress, employeeEmailAddress);
            return result as string;
        }

        #endregion
    }
}
