/*
 * Event-argument classes for template operations, one Before and one After class per operation.
 * The operations are creating a template, setting its details, changing its owner, adding or
 * removing favorites, setting access rights, adding fields, enabling or disabling fields, and
 * sorting fields. Each class takes its data in the constructor, keeps it in private fields and
 * exposes it through read-only properties, so a handler cannot swap the values. Before classes
 * derive from CancellableEventArgs and carry the request; most After classes carry the resulting
 * Template, while the favorites After classes repeat the IDs and principal. Arrays are held by
 * reference, so changing an element changes the caller's array.
 */
using System;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Config;
using SelraNia.Common.ExitPoints;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Data;
using SelraNia.Common.API;

namespace SelraNia.Server.Logic
{
    /// <summary>
    /// Carries the creation request, raised before any template exists, so it holds no template ID.
    /// </summary>
    public class BeforeCreateTemplateEventArgs : CancellableEventArgs
    {
        private CreateTemplateStruct templateDetails;

        public BeforeCreateTemplateEventArgs(CreateTemplateStruct templateDetails)
        {
            this.templateDetails = templateDetails;
        }

        public CreateTemplateStruct TemplateDetails
        {
            get { return this.templateDetails; }
        }
    }

    /// <summary>
    /// Holds the created Template entity, exposed as TemplateEntity.
    /// </summary>
    public class AfterCreateTemplateEventArgs : EventArgs
    {
        private Template template;

        public AfterCreateTemplateEventArgs(Template template)
        {
            this.template = template;
        }

        public Template TemplateEntity
        {
            get { return this.template; }
        }
    }

    /// <summary>
    /// Pairs the target template's ID with the details requested for it.
    /// </summary>
    public class BeforeSetTemplateDetailsEventArgs : CancellableEventArgs
    {
        private long templateID;
        private TemplateDetails templateDetails;

        public BeforeSetTemplateDetailsEventArgs(long templateID, TemplateDetails templateDetails)
        {
            this.templateID = templateID;
            this.templateDetails = templateDetails;
        }

        public long TemplateID
        {
            get { return this.templateID; }
        }

        public TemplateDetails TemplateDetails
        {
            get { return this.templateDetails; }
        }
    }

    /// <summary>
    /// Holds the template after its details were set.
    /// </summary>
    public class AfterSetTemplateDetailsEventArgs : EventArgs
    {
        private Template template;

        public AfterSetTemplateDetailsEventArgs(Template template)
        {
            this.template = template;
        }

        public Template TemplateEntity
        {
            get { return this.template; }
        }
    }

    /// <summary>
    /// Names the template and the owner ID requested for it.
    /// </summary>
    public class BeforeUpdateTemplateOwnerEventArgs : CancellableEventArgs
    {
        private long templateID;
        private long ownerID;

        public BeforeUpdateTemplateOwnerEventArgs(long templateID, long ownerID)
        {
            this.templateID = templateID;
            this.ownerID = ownerID;
        }

        public long TemplateID
        {
            get { return this.templateID; }
        }

        public long OwnerID
        {
            get { return this.ownerID; }
        }
    }

    /// <summary>
    /// Holds the template after the owner change.
    /// </summary>
    public class AfterUpdateTemplateOwnerEventArgs : EventArgs
    {
        private Template template;

        public AfterUpdateTemplateOwnerEventArgs(Template template)
        {
            this.template = template;
        }

        public Template TemplateEntity
        {
            get { return this.template; }
        }
    }

    /// <summary>
    /// Lists the templates to add to favorites; the one principal applies to every ID in
    /// TemplateIDArr.
    /// </summary>
    public class BeforeAddToFavoritesMultiEventArgs : CancellableEventArgs
    {
        private long[] templateIDArr;
        private long principalID;

        public BeforeAddToFavoritesMultiEventArgs(long[] templateIDArr, long principalID)
        {
            this.templateIDArr = templateIDArr;
            this.principalID = principalID;
        }

        public long[] TemplateIDArr { get { return this.templateIDArr; } }
        public long PrincipalID { get { return this.principalID; } }

    }

    /// <summary>
    /// Carries the same IDs and principal as the Before class rather than a Template, since the
    /// call spans several templates.
    /// </summary>
    public class AfterAddToFavoritesMultiEventArgs : EventArgs
    {
        private long[] templateIDArr;
        private long principalID;

        public AfterAddToFavoritesMultiEventArgs(long[] templateIDArr, long principalID)
        {
            this.templateIDArr = templateIDArr;
            this.principalID = principalID;
        }

        public long[] TemplateIDArr { get { return this.templateIDArr; } }
        public long PrincipalID { get { return this.principalID; } }
    }

    /// <summary>
    /// Lists the templates to remove from one principal's favorites.
    /// </summary>
    public class BeforeRemoveFromFavoritesMultiEventArgs : CancellableEventArgs
    {
        private long[] templateIDArr;
        private long principalID;

        public BeforeRemoveFromFavoritesMultiEventArgs(long[] templateIDArr, long principalID)
        {
            this.templateIDArr = templateIDArr;
            this.principalID = principalID;
        }

        public long[] TemplateIDArr { get { return this.templateIDArr; } }
        public long PrincipalID { get { return this.principalID; } }

    }

    /// <summary>
    /// Repeats the template IDs and principal of the removal, with no Template entity.
    /// </summary>
    public class AfterRemoveFromFavoritesMultiEventArgs : EventArgs
    {
        private long[] templateIDArr;
        private long principalID;

        public AfterRemoveFromFavoritesMultiEventArgs(long[] templateIDArr, long principalID)
        {
            this.templateIDArr = templateIDArr;
            this.principalID = principalID;
        }

        public long[] TemplateIDArr { get { return this.templateIDArr; } }
        public long PrincipalID { get { return this.principalID; } }
    }

    /// <summary>
    /// Holds one template ID with a principal array and an access-right array. The constructor does
    /// not check that the two arrays have the same length, so a handler reading them by index must.
    /// </summary>
    public class BeforeSetAccessRightMultiEventArgs : CancellableEventArgs
    {
        private long templateID;
        private long[] principalIDArr;
        private TemplateAccessRightsEnum[] accessRightsArr;

        public BeforeSetAccessRightMultiEventArgs(long templateID, long[] principalIDArr, TemplateAccessRightsEnum[] accessRightsArr)
        {
            this.templateID = templateID;
            this.principalIDArr = principalIDArr;
            this.accessRightsArr = accessRightsArr;
        }

        public long TemplateID { get { return this.templateID; } }
        public long[] PrincipalIDArr { get { return this.principalIDArr; } }
        public TemplateAccessRightsEnum[] AccessRightsArr { get { return this.accessRightsArr; } }
    }

    /// <summary>
    /// Holds the single template whose access rights were set.
    /// </summary>
    public class AfterSetAccessRightMultiEventArgs : EventArgs
    {
        private Template template;

        public AfterSetAccessRightMultiEventArgs(Template template)
        {
            this.template = template;
        }

        public Template TemplateEntity
        {
            get { return template; }
        }
    }

    /// <summary>
    /// Holds the template ID and the field details to add to it, one entry per field.
    /// </summary>
    public class BeforeAddFieldMultiEventArgs : CancellableEventArgs
    {
        private long templateID;
        private FieldDetailsForTemplate[] fieldsDetails;

        public BeforeAddFieldMultiEventArgs(long templateID, FieldDetailsForTemplate[] fieldsDetails)
        {
            this.templateID = templateID;
            this.fieldsDetails = fieldsDetails;
        }

        public long TemplateID
        {
            get { return this.templateID; }
        }

        public FieldDetailsForTemplate[] FieldsDetails
        {
            get { return this.fieldsDetails; }
        }
    }

    /// <summary>
    /// Holds the template after the fields were added.
    /// </summary>
    public class AfterAddFieldMultiEventArgs : EventArgs
    {
        private Template template;

        public AfterAddFieldMultiEventArgs(Template template)
        {
            this.template = template;
        }

        public Template TemplateEntity
        {
            get { return this.template; }
        }
    }

    /// <summary>
    /// One On flag covers every ID in FieldIDs, so enabling some fields and disabling others takes
    /// separate events.
    /// </summary>
    public class BeforeFieldSetEnabledStateMultiEventArgs : CancellableEventArgs
    {
        private long templateID;
        private long[] fieldIDs;
        private bool on;

        public BeforeFieldSetEnabledStateMultiEventArgs(long templateID, long[] fieldIDs, bool on)
        {
            this.templateID = templateID;
            this.fieldIDs = fieldIDs;
            this.on = on;
        }

        public long TemplateID { get { return this.templateID; } }
        public long[] FieldIDs { get { return this.fieldIDs; } }
        public bool On { get { return this.on; } }
    }

    /// <summary>
    /// Holds the template after the enabled states changed.
    /// </summary>
    public class AfterFieldSetEnabledStateMultiEventArgs : EventArgs
    {
        private Template template;

        public AfterFieldSetEnabledStateMultiEventArgs(Template template)
        {
            this.template = template;
        }

        public Template TemplateEntity
        {
            get { return template; }
        }
    }

    /// <summary>
    /// Holds the template ID and the field IDs in the order the caller gave them.
    /// </summary>
    public class BeforeSortFieldsEventArgs : CancellableEventArgs
    {
        private long templateID;
        private long[] fieldIDs;

        public BeforeSortFieldsEventArgs(long templateID, long[] fieldIDs)
        {
            this.templateID = templateID;
            this.fieldIDs = fieldIDs;
        }

        public long TemplateID { get { return this.templateID; } }
        public long[] FieldIDs { get { return this.fieldIDs; } }
    }

    /// <summary>
    /// Holds the template after its fields were sorted.
    /// </summary>
    public class AfterSortFieldsEventArgs : EventArgs
    {
        private Template template;

        public AfterSortFieldsEventArgs(Template template)
        {
            this.template = template;
        }

        public Template TemplateEntity
        {
            get { return template; }
        }
    }
}
