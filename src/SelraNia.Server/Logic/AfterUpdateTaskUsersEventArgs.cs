/*
 * Holds a Doc entity, not a Task, for an after-update-users notification; DocEntity returns the
 * reference passed to the constructor.
 */
using SelraNia.Common.Entities;
using System;

namespace SelraNia.Server.Logic {
    public class AfterUpdateTaskUsersEventArgs : EventArgs {
        private Doc doc;

        public AfterUpdateTaskUsersEventArgs(Doc doc) {
            this.doc = doc;
        }

        public Doc DocEntity {
            get { return doc; }
        }
    }
}
