using System;
using System.Collections.Generic;
using System.IO;

namespace SelraNia.Common.Meeting.DocumentVariables
{
    /// <summary>
    /// Knows the Word templates (*.dot, *.dotx, *.dotm) under a folder and notices when they change.
    /// The list is read on first use and read again after a change in the folder.
    /// </summary>
    public class DocumentTemplateWatcher : IDisposable
    {
        private static readonly string[] s_patterns = { "*.dot", "*.dotx", "*.dotm" };

        private readonly object m_lock = new object();
        private readonly FileSystemWatcher m_watcher;
        private List<string> m_templates;

        public DocumentTemplateWatcher(string folder, DocumentTemplateInfoLevel level)
        {
            Folder = folder;
            Level = level;

            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                m_watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
                m_watcher.Created += OnChanged;
                m_watcher.Changed += OnChanged;
                m_watcher.Deleted += OnChanged;
                m_watcher.Renamed += OnChanged;
                m_watcher.EnableRaisingEvents = true;
            }
        }

        public string Folder { get; private set; }

        public DocumentTemplateInfoLevel Level { get; private set; }

        /// <summary>Raised after a template in the folder was added, changed, renamed or removed.</summary>
        public event EventHandler TemplatesChanged;

        /// <summary>The full paths of the templates in the folder.</summary>
        public IList<string> Templates
        {
            get
            {
                lock (m_lock)
                {
                    if (m_templates == null)
                    {
                        m_templates = ReadTemplates();
                    }

                    return m_templates.AsReadOnly();
                }
            }
        }

        /// <summary>The path of the template of that file name (without folder), or null.</summary>
        public string FindTemplate(string fileName)
        {
            foreach (string path in Templates)
            {
                if (string.Equals(Path.GetFileName(path), fileName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetFileNameWithoutExtension(path), fileName, StringComparison.OrdinalIgnoreCase))
                {
                    return path;
                }
            }

            return null;
        }

        public void Dispose()
        {
            if (m_watcher != null)
            {
                m_watcher.Dispose();
            }
        }

        private List<string> ReadTemplates()
        {
            var result = new List<string>();
            if (string.IsNullOrEmpty(Folder) || !Directory.Exists(Folder))
            {
                return result;
            }

            foreach (string pattern in s_patterns)
            {
                foreach (string path in Directory.GetFiles(Folder, pattern, SearchOption.AllDirectories))
                {
                    // "*.dot" also matches ".dotx" and ".dotm" on Windows: keep each file once
                    if (!result.Contains(path))
                    {
                        result.Add(path);
                    }
                }
            }

            result.Sort(StringComparer.OrdinalIgnoreCase);
            return result;
        }

        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            lock (m_lock)
            {
                m_templates = null;
            }

            EventHandler handler = TemplatesChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
