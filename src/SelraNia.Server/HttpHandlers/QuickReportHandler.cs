/*
 * Writes a quick report for one document. HandleRequest validates the ID and the view right.
 * GetContent adds activities from the dataset's other documents to the client dataset and passes
 * it to QuickReport.Generate, with GetUrl supplying the last URL segment.
 */
using System;
using System.Web;
using SelraNia.Common;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.ReportService;
using SelraNia.Common.Types;
using SelraNia.Server.Data;

namespace SelraNia.Server.HttpHandlers
{
    internal class QuickReportHandler : BaseHandler
    {
        protected override bool HandleRequest(HttpContext context, CommonSessionInfo session)
        {
            bool result = false;
            // A zero, negative or unparseable ID returns false, which BaseHandler logs as a
            // warning.
            if (long.TryParse(context.Request["documentID"], out long result2) && result2 > 0)
            {
                Doc doc = DocCache.GetDoc(result2);
                if (doc == null)
                {
                    // LogicException carries an error code and is rethrown by BaseHandler instead
                    // of being swallowed.
                    throw new LogicException($"Document #{result2} not found (user #{session.AccountID}).", ServerErrorCodes.DocMissing);
                }

                if (!doc.CanViewDoc)
                {
                    throw new LogicException($"User #{session.AccountID} has no permissions on document #{result2}.", ServerErrorCodes.NoPermission);
                }

                context.Response.Write(GetContent(doc, session.AccountID, GetUrl(context)));
                result = true;
            }

            return result;
        }

        private string GetContent(Doc doc, long accountID, string url)
        {
            CDocDataSet cDocDataSet = null;
            string result = null;
            try
            {
                cDocDataSet = DataUtil.ConvertToClientDocDataSet(doc);
                // Constraints are turned off before activity rows from other documents are added
                // to the Activities table.
                cDocDataSet.EnforceConstraints = false;
                // The loop starts at index 1, so no activities are added here for the first Docs
                // row; a DocID missing from the cache is skipped.
                for (int i = 1; i < cDocDataSet.Docs.Count; i++)
                {
                    Doc doc2 = DocCache.GetDoc(cDocDataSet.Docs[i].DocID);
                    if (doc2 != null)
                    {
                        foreach (Activity activity in doc2.Activities)
                        {
                            // The document column gets the negated DocID: document 42 is stored as
                            // -42.
                            cDocDataSet.Activities.Rows.Add(activity.EntityID, false, activity.CreatedOn, activity.CreatedBy, -cDocDataSet.Docs[i].DocID, activity.ActivityType, activity.Description, activity.ActivitySysText, activity.CanEdit, activity.CanDelete);
                        }
                    }
                }

                return QuickReport.Generate(cDocDataSet, accountID, url);
            }
            catch (Exception ex)
            {
                // After logging, the method returns null in place of a report.
                Log.GetLog().Error("QuickReportHandler.GetContent failed.", ex);
            }

            return result;
        }

        private string GetUrl(HttpContext context)
        {
            // The last path segment: for /app/QuickReport.ashx this is QuickReport.ashx.
            return context.Request.Url.Segments[context.Request.Url.Segments.GetUpperBound(0)];
        }
    }
}
