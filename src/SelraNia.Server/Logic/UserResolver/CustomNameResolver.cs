/*
 * Implements INameResolver by compiling the NameResolver.js script through ScriptEngine and
 * calling its functions by name. The script is found under the InstallDir value from the server
 * registry key, or otherwise relative to the parent directory. Email search results come back as a
 * JScript array of arrays and are copied into a rectangular string array sized by the first row.
 */
using System;
using SelraNia.Common;
using SelraNia.Server.Utilities;
using SelraNia.Common.Utilities;
using Microsoft.JScript;

namespace SelraNia.Server.Logic.UserResolver
{
    public class CustomNameResolver : ScriptEngine, INameResolver
    {
        private sealed class MethodNames
        {
            public const string GetObjectEmailAddress = "GetObjectEmailAddress";
            public const string GetObjectSecondName = "GetObjectSecondName";
        }

        private const string scriptPath = @"ConfigTools\NameResolver.js";
        /// <summary>
        /// ScriptEngine swaps ".js" for ".dll" here to get the compiled assembly's path.
        /// </summary>
        private const string outputPath = @"C:\windows\temp\NameResolver.js";

        public CustomNameResolver()
            : base(GetScriptPath(), outputPath)
        {
        }

        static string GetScriptPath()
        {
            // The install directory must exist on disk; otherwise the path falls back to
            // "..\ConfigTools\NameResolver.js" relative to the current directory.
            var registryStore = RegistryHelper.GetServerKey();
            if (registryStore != null)
            {
                string dirPath = registryStore.GetValue("InstallDir") as string;
                if (!string.IsNullOrEmpty(dirPath) && System.IO.Directory.Exists(dirPath))
                {
                    return System.IO.Path.Combine(dirPath, scriptPath);
                }
            }

            return System.IO.Path.Combine(@"..\", scriptPath);
        }
        #region INameResolver Members

        public string[,] GetObjectEmailAddress(string searchString)
        {
            object result = Invoke(MethodNames.GetObjectEmailAddress, searchString);
            // Width comes from the first inner array only: [["a","b"],["c","d"],["e","f"]] gives a
            // 3 by 2 array.
            string[,] resultArray = CreateSimpleArray(result);
            ArrayObject resultJArray = (ArrayObject)result;

            for (int i = 0; i <= resultArray.GetUpperBound(0); i++)
            {
                for (int j = 0; j <= resultArray.GetUpperBound(1); j++)
                {
                    ArrayObject subResult = (ArrayObject)resultJArray[i];
                    // Elements that are not strings become null through the as-cast.
                    resultArray[i, j] = subResult[j] as string;
                }//for each
            }//for each

            return resultArray;
        }

        public string GetObjectSecondName(string emailAddress)
        {
            object result = Invoke(MethodNames.GetObjectSecondName, emailAddress);
            // A result that is not a string gives null.
            return result as string;
        }

        #endregion

        /// <summary>
        /// Throws when the result, or its first element, is not a JScript array; an empty outer
        /// array gives a 0 by 0 result.
        /// </summary>
        private string[,] CreateSimpleArray(object jaggedArray)
        {
            if (!(jaggedArray is ArrayObject))
            {
                throw new Exception("Array expected.");
            }

            ArrayObject jArray = (ArrayObject)jaggedArray;
            int dim0Len = (int)jArray.length;
            int dim1Len;
            if (dim0Len > 0)
            {
                if (!(jArray[0] is ArrayObject))
                {
                    throw new Exception("Array expected.");
                }//if

                ArrayObject subArray = (ArrayObject)jArray[0];
                dim1Len = (int)subArray.length;
            }
            else
            {
                dim1Len = 0;
            }
            string[,] array = new string[dim0Len, dim1Len];

            return array;
        }
    }
}
