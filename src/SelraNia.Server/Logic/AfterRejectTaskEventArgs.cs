/*
 * Pairs a Task entity with a SendMailEnum value for an after-reject notification; both are set
 * once by the constructor and exposed read-only.
 */
using SelraNia.Common.Entities;
using SelraNia.Common.Types;
using System;

namespace SelraNia.Server.Logic {
    public class AfterRejectTaskEventArgs : EventArgs {
        private Task task;
        private SendMailEnum mailOptionsKeys;

        public AfterRejectTaskEventArgs(Task task, SendMailEnum mailOptionsKeys) {
            this.task = task;
            this.mailOptionsKeys = mailOptionsKeys;
        }

        public Task TaskEntity {
            get { return task; }
        }
        /// <summary>
        /// The property is named MailOptionKey, while the field and parameter are mailOptionsKeys;
        /// callers read the value under this name.
        /// </summary>
        public SendMailEnum MailOptionKey {
            get { return mailOptionsKeys; }
        }
    }
}
