/*
 * Scans the JsExitPoints folder under the physical application path for script folders of known
 * types. It turns each .js file into a forward-slash path under AppPath and groups the files by
 * folder into JsExitPointsType entries. The result is published to a shared static field, which
 * GetAll then returns. The public path lists keep growing across calls, because nothing in this
 * class ever clears them.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.IO;
using System.DirectoryServices;
using SelraNia.Server.Utilities;
using SelraNia.Server.Data;
using System.Linq;
using SelraNia.Common.Logging;
using SelraNia.Shared.Web.Common.Entities;

namespace SelraNia.Server.JsExitPoints
{
    public class JavaScriptExitPoints
    {
        
        /// <summary>
        /// Only top-level folders whose names match one of these exactly (case-sensitive
        /// List.Contains) are read; any other folder is skipped.
        /// </summary>
        List<string> ExitPointsTypesNames = new List<string>() { "ItemToolbar", "EditItemToolbar" };
        private object lockObject = new object();

        String BasePath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The concatenation always appends '/', so AppPath ends with a slash even when the context
        /// parameter is missing.
        /// </summary>
        String AppPath = "" + HttpContextUtils.GetParameterFromContextParams("AppPath", "") + '/';
        String PhysicalAppPath = HttpContextUtils.GetParameterFromContextParams<String>("PhysicalAppPath", "");
        /// <summary>
        /// Both lists are only ever appended to. Calling GetAll twice on the same instance adds the
        /// same paths again.
        /// </summary>
        public List<String> ScriptsPaths = new List<String>();
        public List<String> ErrorScriptsPaths = new List<String>();

         public JavaScriptExitPoints()
        {
        }

        public List<JsExitPointsType> GetAll()
        {
            // Serializes concurrent rebuilds on this instance, so the shared lists and the static
            // result are not written by two scans at once.
            lock (this.lockObject)
            {
                // Tracks script names per call only. A name found in both type folders is added to
                // ScriptsPaths once, but still appears in each folder's JsExitPointsType.
                Dictionary<string, string> dic = new Dictionary<string, string>();
                String jsExitDir = Path.Combine(PhysicalAppPath, "JsExitPoints");
                List<JsExitPointsType> result = new List<JsExitPointsType>();
                DirectoryInfo di = new DirectoryInfo(jsExitDir);
                // When the folder is missing, an empty list is still stored and returned.
                if (di.Exists)
                {
                    List<string> dirs = Directory.GetDirectories(jsExitDir, "*.*", SearchOption.TopDirectoryOnly).ToList();

                    dirs.ForEach(i =>
                    {
                        // On a directory path this yields its last segment, which is then matched
                        // against the allowed type names.
                        String directoryName = Path.GetFileNameWithoutExtension(i);
                        if (!ExitPointsTypesNames.Contains(directoryName)) {
                            return;
                        }
                        List<string> files = Directory.GetFiles(i, "*.js", SearchOption.TopDirectoryOnly).ToList();
                        JsExitPointsType jsExitPointsType = new JsExitPointsType(){ Name = directoryName };
                        files.ForEach(f => 
                        {                            
                            // Swaps the physical root for AppPath and converts backslashes to '/',
                            // so the path can be used by the browser.
                            String relativePath = f.Replace(PhysicalAppPath, AppPath).Replace("\\", "/");
                            String scriptName = Path.GetFileNameWithoutExtension(f);
                            // Any script whose name begins with "AB" is logged and recorded in
                            // ErrorScriptsPaths. It never reaches ScriptsPaths or any type entry.
                            if (scriptName.StartsWith("AB")) 
                            {
                                Log.ServerLog.Info("ExitPoint File: " + relativePath + ", starts with AB and is ignored");
                                this.ErrorScriptsPaths.Add(relativePath);
                                return;
                            }
                            if (!dic.ContainsKey(scriptName))
                            {
                                this.ScriptsPaths.Add(relativePath);
                                dic[scriptName] = scriptName;
                            }
                            Log.ServerLog.Info("ExitPoint File: " + relativePath + ", loaded");
                            jsExitPointsType.ScriptsPaths.Add(relativePath);
                            jsExitPointsType.ScriptsNames.Add(scriptName);
                        });
                        result.Add(jsExitPointsType);
                    });
                }
                // Replaces the previous shared result entirely rather than merging with it.
                Common.StaticFields.StaticFields.DashboardStaticFields.JsExitPoints = result;
            }
            return Common.StaticFields.StaticFields.DashboardStaticFields.JsExitPoints;
        }
    }
}
