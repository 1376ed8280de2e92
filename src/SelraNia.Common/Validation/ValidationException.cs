using System;
using System.Collections.Generic;

namespace SelraNia.Common.Validation
{
    /// <summary>What an item's validation found wrong: one message per error.</summary>
    [Serializable]
    public class ValidationException : Exception
    {
        public ValidationException(IEnumerable<string> validationErrors)
            : base(string.Join(Environment.NewLine, validationErrors ?? new string[0]))
        {
            ValidationErrors = new List<string>(validationErrors ?? new string[0]);
        }

        public List<string> ValidationErrors { get; private set; }

        /// <summary>
        /// The errors as one format string whose {0} takes the item's subject:
        /// string.Format(e.GetErrorsStringWithItemSubject(), subject).
        /// </summary>
        public string GetErrorsStringWithItemSubject()
        {
            var errors = new List<string>();
            foreach (string error in ValidationErrors)
            {
                errors.Add((error ?? string.Empty).Replace("{", "{{").Replace("}", "}}"));
            }

            return "{0}: " + string.Join(Environment.NewLine, errors);
        }
    }
}
