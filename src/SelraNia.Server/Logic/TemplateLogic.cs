/*
 * Server-side business logic for templates: reading them with access checks, changing their
 * details, access rights and field lists, enabling or disabling them, and saving whole client
 * datasets of template, field, lookup, attachment and best-practice changes. Most public methods
 * take the caller from the thread's CommonSessionInfo, check rights through cached Principal and
 * Template objects, write through TemplateCommands, reload the template from TemplateCache, then
 * fire an after-event and RaiseEntityUpdated. Before-events let subscribers cancel an operation,
 * which surfaces as a LogicException with CancelByLogic. UpdateTemplatesAndFields runs inside one
 * connection transaction and calls the other methods in a fixed order: details, access rights,
 * field details, new fields, lookups, defaults and best practices, so later steps see the IDs
 * created by earlier ones.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using SelraNia.Common.API;
using SelraNia.Common.AccessControl;
using SelraNia.Common.BestPractice;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Config;
using SelraNia.Common.DataSets;
using SelraNia.Common.Entities;
using SelraNia.Common.Logging;
using SelraNia.Common.Utilities;
using SelraNia.Server.Data;
using SelraNia.Common.Types;
using System.Linq;
using System.Data.SqlClient;
using System.Diagnostics;
using SelraNia.Common.ExitPoints;
using SelraNia.Shared.Web.Common.Helpers;

namespace SelraNia.Server.Logic
{
	/// <summary>
	/// Instance state is limited to the event subscriptions; every call reads the caller from the
	/// thread's session, and the only fields are constants and static readonly version thresholds.
	/// </summary>
	public class TemplateLogic:StandAloneLogic, ITemplateLogic
	{
		/// <summary>
		/// Value written into the LifeCycleID detail by UpdateTemplatesAndFields whenever the
		/// incoming dataset has FullLifeCycle set to false.
		/// </summary>
		public const long NoLifeCycleMachineID = 1;

		#region Parameter Validation helper methods
		/// <summary>
		/// Throws NoRightsForTemplate unless the account holds WriteData on the template. Each
		/// caller passes a template it already loaded through getValidTemplate, so the template is
		/// known to exist and the message can use template.Name.
		/// </summary>
		private void validateAccountCanUpdate(Template template, Principal account)
		{
			if (!template.HasRight(account, TemplateAccessRightsEnum.WriteData, true))
			{
				throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateNoRight, template.Name), ServerErrorCodes.NoRightsForTemplate);
			}
		}
		#endregion

		#region Events
		/// <summary>
		/// Each Before event receives the call's inputs before any validation or write. A handler
		/// that sets Cancel aborts the operation with a CancelByLogic LogicException carrying its
		/// Message, and nothing is written.
		/// </summary>
		public event BeforeSetTemplateDetailsHandler OnBeforeSetTemplateDetails;
		public delegate void BeforeSetTemplateDetailsHandler(object sender, BeforeSetTemplateDetailsEventArgs args);

		/// <summary>
		/// Each After event receives the template freshly reloaded from TemplateCache after the
		/// data-layer write, and fires before RaiseEntityUpdated.
		/// </summary>
		public event AfterSetTemplateDetailsHandler OnAfterSetTemplateDetails;
		public delegate void AfterSetTemplateDetailsHandler(object sender, AfterSetTemplateDetailsEventArgs args);

		public event BeforeSetAccessRightMultiHandler OnBeforeSetAccessRightMulti;
		public delegate void BeforeSetAccessRightMultiHandler(object sender, BeforeSetAccessRightMultiEventArgs args);

		public event AfterSetAccessRightMultiHandler OnAfterSetAccessRightMulti;
		public delegate void AfterSetAccessRightMultiHandler(object sender, AfterSetAccessRightMultiEventArgs args);

		public event BeforeAddToFavoritesMultiHandler OnBeforeAddToFavoritesMulti;
		public delegate void BeforeAddToFavoritesMultiHandler(object sender, BeforeAddToFavoritesMultiEventArgs args);

		public event AfterAddToFavoritesMultiHandler OnAfterAddToFavoritesMulti;
		public delegate void AfterAddToFavoritesMultiHandler(object sender, AfterAddToFavoritesMultiEventArgs args);

		public event BeforeSortFieldsHandler OnBeforeSortFields;
		public delegate void BeforeSortFieldsHandler(object sender, BeforeSortFieldsEventArgs args);

		public event AfterSortFieldsHandler OnAfterSortFields;
		public delegate void AfterSortFieldsHandler(object sender, AfterSortFieldsEventArgs args);

		public event BeforeAddFieldMultiHandler OnBeforeAddFieldMulti;
		public delegate void BeforeAddFieldMultiHandler(object sender, BeforeAddFieldMultiEventArgs args);

		public event AfterAddFieldMultiHandler OnAfterAddFieldMulti;
		public delegate void AfterAddFieldMultiHandler(object sender, AfterAddFieldMultiEventArgs args);

		public event BeforeFieldSetEnabledStateMultiHandler OnBeforeFieldSetEnabledStateMulti;
		public delegate void BeforeFieldSetEnabledStateMultiHandler(object sender, BeforeFieldSetEnabledStateMultiEventArgs args);

		public event AfterFieldSetEnabledStateMultiHandler OnAfterFieldSetEnabledStateMulti;
		public delegate void AfterFieldSetEnabledStateMultiHandler(object sender, AfterFieldSetEnabledStateMultiEventArgs args);
		#endregion

		/// <summary>
		/// Shorthand that always applies the caller's access rights.
		/// </summary>
		public Template GetTemplate(long templateID)
		{
			return GetTemplate(templateID, true);
		}

		/// <summary>
		/// Returns null, rather than throwing, when the cache has no such template; only a template
		/// that was found is checked. With applyRights the caller's account needs either Read or
		/// WriteData, otherwise NoRightsForTemplate is thrown. Any exception is logged with the
		/// template ID and rethrown unchanged.
		/// </summary>
		public Template GetTemplate(long templateID, bool applyRights)
		{
			CommonSessionInfo info = CommonSessionInfo.GetThreadSession();

			using (Log.GetLog().AddWrapperText(info.ToString()))
			{
				try
				{
					Template template = TemplateCache.GetTemplate(templateID, true);
					if (template != null && applyRights)
					{
						Principal account = PrincipalCache.GetPrincipal(info.AccountID);
						//check access right
						if (!template.HasRight(account, TemplateAccessRightsEnum.Read) &&
							!template.HasRight(account, TemplateAccessRightsEnum.WriteData))
						{
							throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateNoRight, templateID), ServerErrorCodes.NoRightsForTemplate);
						}
					}
					return template;
				}
				catch (Exception ex)
				{
					Log.GetLog().Error("GetTemplate failed\n\tTemplate ID: " + templateID, ex);
					throw;
				}
			}
		}

		/// <summary>
		/// Creates or updates template details and returns the reloaded template. For a positive
		/// templateID the template must exist, the caller needs WriteData, and a disabled template
		/// accepts a change only if the mask includes the Disabled field. For zero or less these
		/// checks are skipped and the ID returned by TemplateCommands.SetTemplateDetails is used.
		/// The ref parameter lets validatePrincipalArray swap in de-duplicated principal arrays
		/// that the caller then sees.
		/// </summary>
		public Template SetTemplateDetails(long templateID, ref TemplateDetails details)
		{
			CommonSessionInfo info = CommonSessionInfo.GetThreadSession();

			using (Log.GetLog().AddWrapperText(info.ToString()))
			{
				try
				{
					if (OnBeforeSetTemplateDetails != null)
					{
						BeforeSetTemplateDetailsEventArgs eventArgs = new BeforeSetTemplateDetailsEventArgs(templateID, details);
						OnBeforeSetTemplateDetails(this, eventArgs);
						if (eventArgs.Cancel)
						{
							throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorCancelByLogic, eventArgs.Message), ServerErrorCodes.CancelByLogic);
						}
					}

					Template template = null;

					if (templateID > 0)
					{
						//get template needing update
						template = getValidTemplate(templateID);

						//check account can update template
						validateAccountCanUpdate(template, PrincipalCache.GetPrincipal(info.AccountID));

						// Worked check: if the template is disabled and DetailsMask lacks the
						// Disabled bit, the bitwise AND is zero and the update is refused with
						// TemplateDisabled.
						if (template.Disabled && (((long)details.DetailsMask) & (long)TemplateDetailsValidFields.Disabled) == 0)
						{
							throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateDisabled, templateID), ServerErrorCodes.TemplateDisabled);
						}
					} 

					//validate for the update
					details.Validate();

					// Each principal list is checked only when its bit is set in DetailsMask, so a
					// non-null list whose bit is clear is neither validated nor de-duplicated.
					validatePrincipalArray(ref details.TaskTo,           details, TemplateDetailsValidFields.TaskTo);
					validatePrincipalArray(ref details.TaskCC,           details, TemplateDetailsValidFields.TaskCC);
					validatePrincipalArray(ref details.DecisionTo,       details, TemplateDetailsValidFields.DecisionTo);
					validatePrincipalArray(ref details.DecisionCC,       details, TemplateDetailsValidFields.DecisionCC);
					validatePrincipalArray(ref details.MeetingParticipants,  details, TemplateDetailsValidFields.MeetingParticipants);
					validatePrincipalArray(ref details.MeetingAbsents,   details, TemplateDetailsValidFields.MeetingAbsents);
					validatePrincipalArray(ref details.MeetingDistribution, details, TemplateDetailsValidFields.MeetingDistribution);

					//call data
					templateID = TemplateCommands.SetTemplateDetails(templateID, ref details);
					// For a new template this carries the generated ID back to the caller through
					// the ref parameter.
					details.TemplateID = templateID;

					//return updated template
					template = TemplateCache.GetTemplate(templateID, true);

					if (OnAfterSetTemplateDetails != null)
					{
						OnAfterSetTemplateDetails(this, new AfterSetTemplateDetailsEventArgs(template));
					}

					RaiseEntityUpdated(template);

					return template;
				}
				catch (LogicException)
				{
					throw;
				}
				catch (SqlException ex)
				{
					// SQL Server error 2627 is a unique-key violation; when its message names the
					// template name/owner index it becomes a TemplateNameConflict LogicException.
					// Any other SQL error is rethrown from this catch, so it skips the general
					// catch and is not logged here.
					if ((ex.Number == 2627) && ex.Message.IndexOf("IX_ABTemplatesNameOwner") > 0)
					{
						throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorFolderDuplicateName, details.Name), ServerErrorCodes.TemplateNameConflict);
					}
					throw;
				}
				catch (Exception ex)
				{
					Log.GetLog().Error("SetTemplateDetails failed\n\ttemplateDetails: " + details, ex);
					throw;
				}
			}
		}

		/// <summary>
		/// De-duplicates a principal ID array, keeping the first occurrence and its order, and
		/// passes each distinct ID once to PrincipalLogic.GetValidPrincipal. Example: [5, 7, 5]
		/// yields [5, 7]; because the lengths differ the ref array is replaced, while an array
		/// without duplicates stays the same instance. Null arrays and fields whose bit is clear in
		/// the mask are skipped entirely.
		/// </summary>
		private void validatePrincipalArray(ref long[] ids, TemplateDetails details, TemplateDetailsValidFields field)
		{
			if ((ids != null) && ((details.DetailsMask & field) != 0))
			{
				List<long> principalIDs = new List<long>();
				for (int i = 0; i < ids.Length; i++)
				{
					if (!principalIDs.Contains(ids[i]))
					{
						PrincipalLogic.GetValidPrincipal(ids[i]);
						principalIDs.Add(ids[i]);
					}
				}

				if (ids.Length != principalIDs.Count)
				{
					ids = principalIDs.ToArray();
				}
			}
		}

		#region Rights related functions

		/// <summary>
		/// Returns the caller's favorite templates, looked up for the account together with the
		/// group IDs from GetContainingGroups(true, false).
		/// </summary>
		public EntityNameDataSet GetFavoriteTemplates()
		{
			CommonSessionInfo info = CommonSessionInfo.GetThreadSession();

			using (Log.GetLog().AddWrapperText(info.ToString()))
			{
				try
				{
					return TemplateCommands.GetFavoriteTemplates(
						info.AccountID, 
						PrincipalCache.GetPrincipal(info.AccountID).GetContainingGroups(true, false) );
				}
				catch (Exception ex)
				{
					Log.GetLog().Error("GetFavoriteTemplates failed\n\tprincipalID: " + info.AccountID, ex); 
					throw;
				}
			}
		}

		/// <summary>
		/// Lists template IDs the caller can reach through its own account or its containing
		/// groups; filtering by the requested rights and template state is left to the data layer.
		/// </summary>
		public EntityIDDataSet GetAvailableTemplates(TemplateAccessRightsEnum[] rights, TemplateState templateState)
		{
			CommonSessionInfo info= CommonSessionInfo.GetThreadSession();

			using (Log.GetLog().AddWrapperText(info.ToString()))
			{
				try
				{
					Principal account = PrincipalCache.GetPrincipal(info.AccountID);
					long[] groupIDs = account.GetContainingGroups(true, false);

					return TemplateCommands.GetAvailableTemplates(info.AccountID, groupIDs, rights, templateState);
				}
				catch (Exception ex)
				{
					Log.GetLog().Error("GetAvailableTemplates failed\n\tprincipalID: " + info.AccountID, ex);
					throw;
				}
			}
		}

		/// <summary>
		/// Sets per-principal access rights on a template; principalIDs and accessRights are
		/// parallel arrays matched by index. accessRights is null-checked before the Before event,
		/// then the principal list must be non-empty and both arrays equal in length. The caller
		/// needs WriteData and the template must be enabled. The data layer is called only after
		/// every pair passes the loop's rules, so one bad pair rejects the whole batch.
		/// </summary>
		public Template SetAccessRightMulti(long templateID, long ownerID, long[] principalIDs, TemplateAccessRightsEnum[] accessRights)
		{
			ExceptionHelper.ThrowIfArgumentNull(accessRights, "accessRights");

			CommonSessionInfo info = CommonSessionInfo.GetThreadSession();

			using (Log.GetLog().AddWrapperText(info.ToString()))
			{
				try
				{
					if (OnBeforeSetAccessRightMulti != null)
					{
						BeforeSetAccessRightMultiEventArgs eventArgs = new BeforeSetAccessRightMultiEventArgs(templateID, principalIDs, accessRights);
						OnBeforeSetAccessRightMulti(this, eventArgs);
						if (eventArgs.Cancel)
						{
							throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorCancelByLogic, eventArgs.Message), ServerErrorCodes.CancelByLogic);
						}
					}
					// These two checks throw a plain Exception rather than a LogicException, so
					// they fall into the general catch and are logged before being rethrown.
					if ((principalIDs == null) || (principalIDs.Length == 0))
					{
						throw new Exception(SelraNia.Shared.Resources.Messages.Errors.ErrorNoPrincipal);
					}
					if ((accessRights == null) || (principalIDs.Length != accessRights.Length))
					{
						throw new Exception(SelraNia.Shared.Resources.Messages.Errors.ErrorPrincipalListDifferentFromAccessRights);
					}

					Template template = getValidTemplate(templateID);

					Principal account = PrincipalCache.GetPrincipal(info.AccountID);
						
					validateAccountCanUpdate(template, account);

					if (template.Disabled)
					{
						throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateDisabled, templateID), ServerErrorCodes.TemplateDisabled);
					}

					// Rules per pair: the caller's own account, the template owner and its creator
					// may only be given WriteData, so none of them can lose full access; the All
					// group may only get 0, Read or CreateNew. Example: granting Read to the
					// owner's ID throws NoModifyRightsForOwnerOrCreator.
					for (int i = 0; i < principalIDs.Length; i++)
					{
						long principalID = principalIDs[i];
						//validate self-access right
						if (principalID == info.AccountID)
						{
							if (accessRights[i] != TemplateAccessRightsEnum.WriteData)
							{
								throw new LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldSelfAccessRight, ServerErrorCodes.NoModifyRightsForOwnerOrCreator);
							}
						}

						if (principalID == template.OwnerID || principalID == template.CreatedBy)
						{
							if (accessRights[i] != TemplateAccessRightsEnum.WriteData)
							{
								throw new LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldOwnerOrCreatorAccessRight, ServerErrorCodes.NoModifyRightsForOwnerOrCreator);
							}
						}

						//disallow reset on "All" special group
						if (principalID == Group.AllGroupID)
						{
							if ((accessRights[i] != 0) && 
								(accessRights[i] != TemplateAccessRightsEnum.Read) && 
								(accessRights[i] != TemplateAccessRightsEnum.CreateNew))
							{
								throw new LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldSystemAllAccessRight, ServerErrorCodes.NoModifyRightsFromSystemAll);
							}
						}
					}

					//call data
					TemplateCommands.SetAccessRightMulti(templateID, ownerID, principalIDs, accessRights);

					// Records the sharing in feature usage as two comma-joined lists in matching
					// order, such as "Principals IDs: 4,9, Matching rights: Read,WriteData".
					FeatureLogic.Instance.LogFeatureUsage(FeatureCode.TemplateSharing, templateID,
						$"Principals IDs: {string.Join(",", principalIDs.Select(i => i.ToString()).ToArray())}, Matching rights: {string.Join(",", accessRights.Select(i => i.ToString()).ToArray())}");


					// Reloaded after the write so the After event, RaiseEntityUpdated and the
					// returned object all carry the new rights.
					template = TemplateCache.GetTemplate(templateID, true);
					if (OnAfterSetAccessRightMulti != null)
					{
						OnAfterSetAccessRightMulti(this, new AfterSetAccessRightMultiEventArgs(template));
					}

					RaiseEntityUpdated(template);

					return template;
				}
				catch (LogicException)
				{
					throw;
				}
				catch (Exception ex)
				{
					Log.GetLog().Error("SetAccessRight failed\n\ttemplateID: " + templateID + "\n\tprincipalIDs: " +
						UtilitiesFormat.ArrayToString(principalIDs) + "\n\taccessRights: " + accessRights, ex);
					throw;
				}
			}
		}
		#endregion Rights related functions

		#region Template retrieval public functions
		/// <summary>
		/// Loads the templates named in idDS and requires, for each one, WriteData or Read; the
		/// first template that fails aborts the call with NoRightsForTemplate, so no partial list
		/// is returned. A null result from the cache is passed on as null.
		/// </summary>
		public List<Template> GetTemplates(EntityIDDataSet idDS)
		{
			CommonSessionInfo info = CommonSessionInfo.GetThreadSession();

			using (Log.GetLog().AddWrapperText(info.ToString()))
			{
				try
				{
					List<Template> templates = TemplateCache.GetTemplates(idDS);
					if (templates != null)
					{
						Principal account = PrincipalCache.GetPrincipal(info.AccountID);
						//check access right on all returned Templates
						foreach (Template template in templates)
						{
							if (!template.HasRight(account, TemplateAccessRightsEnum.WriteData, true) &&
								!template.HasRight(account, TemplateAccessRightsEnum.Read))
							{
								throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateNoRight, template.EntityID), ServerErrorCodes.NoRightsForTemplate);
							}
						}
						return templates;
					}
					return null;
				}
				catch (Exception ex)
				{
					Log.GetLog().Error("GetTemplates failed\n\tidDS: " + idDS, ex); 
					throw;
				}
			}
		}

		/// <summary>
		/// Builds an "id|name" list joined by semicolons from the template's default principal
		/// rows. Example: rows (12, "A") and (34, "B") give "12|A;34|B". Rows with a blank
		/// PrincipalID are skipped, and an empty string means no usable rows. An exception on one
		/// row is logged and only that row is skipped.
		/// </summary>
		public static string GetIdNameFieldsDefaults(long templateID)
		{
			string result = string.Empty;

			// The two columns are created here and the table is filled by
			// TemplateCommands.GetIdNameFieldsDefaults through the ref parameter.
			DataTable retval = new DataTable("Result");
			retval.Columns.Add("PrincipalID");
			retval.Columns.Add("PrincipalName");

			TemplateCommands.GetIdNameFieldsDefaults(templateID, ref retval);
			if (retval != null && retval.Rows != null && retval.Rows.Count > 0)
			{
				foreach (DataRow row in retval.Rows)
				{
					try
					{
						if (row["PrincipalID"].ToString().Trim() != string.Empty)
						{
							// A separator is added only before the second and later entries, so
							// the result never starts with ";".
							result += (result != string.Empty) ? ";" : "";
							result += row["PrincipalID"] + "|" + row["PrincipalName"];
						}
					}
					catch (Exception)
					{
						Log.ServerLog.Error("Failed in GetIdNameFieldsDefaults for template " + templateID);
					}
				}//for
			}//if

			return result;
		}
		#endregion Template retrieval public functions

		#region Template modifications public functions
		/// <summary>
		/// Reorders a template's fields to the order of fieldIDs and returns the reloaded template.
		/// The array must have exactly as many entries as the template has fields, disabled ones
		/// included, and must contain every enabled field; disabled fields are counted but not
		/// looked up one by one. Here every exception, LogicException included, is logged before
		/// being rethrown.
		/// </summary>
		public Template SortFields(long templateID, long[] fieldIDs)
		{
			CommonSessionInfo info = CommonSessionInfo.GetThreadSession();

			using (Log.GetLog().AddWrapperText(info.ToString()))
			{
				try
				{
					if (OnBeforeSortFields != null)
					{
						BeforeSortFieldsEventArgs eventArgs = new BeforeSortFieldsEventArgs(templateID, fieldIDs);
						OnBeforeSortFields(this, eventArgs);
						if (eventArgs.Cancel)
						{
							throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorCancelByLogic, eventArgs.Message), ServerErrorCodes.CancelByLogic);
						}
					}
					//check template's valid
					Template template = getValidTemplate(templateID);

					Principal account = PrincipalCache.GetPrincipal(info.AccountID, true);
					//check account can update template
					validateAccountCanUpdate(template, account);

					// Example: a template with four fields rejects a three-ID array with
					// FieldIdsListMismatch before any ID is compared.
					if (template.Fields.Count != fieldIDs.Length)
					{
						throw new LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateFieldIdsNumber, ServerErrorCodes.FieldIdsListMismatch);
					}
					//check list of fieldIDs contains all enabled fields
					foreach (TemplateField templField in template.Fields)
					{
						if (templField.Enabled)
						{
							bool found = false;
							for (int i = 0; i < fieldIDs.Length; i++)
							{
								if (fieldIDs[i] == templField.FieldID)
								{
									found = true;
									break;
								}
							}
							if (!found)
							{
								throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateFieldIdNotIn, templField.FieldID), ServerErrorCodes.FieldIdsListMismatch);
							}
						}
					}
						
					//call data layer
					TemplateCommands.SortFields(templateID, fieldIDs);

					template = TemplateCache.GetTemplate(templateID, true);

					if (OnAfterSortFields != null)
					{
						OnAfterSortFields(this, new AfterSortFieldsEventArgs(template));
					}

					RaiseEntityUpdated(template);
					return template;
				}
				catch (Exception ex)
				{
					Log.GetLog().Error("SortFields failed\n\ttemplateID: " + templateID + "\n\tfieldIDs: " + UtilitiesFormat.ArrayToString(fieldIDs), ex);
					throw;
				}
			}
		}

		/// <summary>
		/// Attaches existing fields to a template with per-field usage and flags. All checks run
		/// before the single data-layer call, so one bad entry rejects the whole batch: the
		/// template must exist and be enabled, the caller needs WriteData on it, and each field
		/// must be valid, appear once in the list, be readable or writable by the caller, not
		/// already be on the template and not be private to another template. Afterwards the
		/// template and each added field get RaiseEntityUpdated.
		/// </summary>
		public Template AddFieldMulti(long templateID, FieldDetailsForTemplate[] fieldsDetails)
		{
			CommonSessionInfo info = CommonSessionInfo.GetThreadSession();

			using (Log.GetLog().AddWrapperText(info.ToString()))
			{
				try
				{
					if (OnBeforeAddFieldMulti != null)
					{
						BeforeAddFieldMultiEventArgs eventArgs = new BeforeAddFieldMultiEventArgs(templateID, fieldsDetails);
						OnBeforeAddFieldMulti(this, eventArgs);
						if (eventArgs.Cancel)
						{
							throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorCancelByLogic, eventArgs.Message), ServerErrorCodes.CancelByLogic);
						}
					}

					if ((fieldsDetails == null) || (fieldsDetails.Length == 0))
					{
						throw new LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateNoFields, ServerErrorCodes.NoFieldsProvided);
					}

					Template template = getValidTemplate(templateID);

					if (template.Disabled)
					{
						throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateDisabled, templateID), ServerErrorCodes.TemplateDisabled);
					}

					Principal account = PrincipalCache.GetPrincipal(info.AccountID);
					//check account can update template
					validateAccountCanUpdate(template, account);
					
					TemplateFieldsCollection currentTemplateFields = template.Fields;

					//check that each field in the set should appear only ones, unless it is of usage factor and is not already there
					for (int i = 0; i < fieldsDetails.Length; i++)
					{
						// Validate runs before FieldLogic.GetValidField, so a malformed entry is
						// rejected before its field is looked up.
						fieldsDetails[i].Validate();

						Field field = FieldLogic.GetValidField(fieldsDetails[i].FieldID);

						// Each entry is compared with all the others, so a duplicate pair is
						// reported when the first of the two is reached.
						for (int j = 0; j < fieldsDetails.Length; j++)
						{
							if (i != j && fieldsDetails[j].FieldID == fieldsDetails[i].FieldID)
							{
								throw new LogicException(string.Format(
									SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateFieldApeearsMoreThanOnceInList, 
									field.Name), ServerErrorCodes.FieldAppearsMoreThanOnce);
							}
						}

						//check rights on field for account
						if (!field.HasRight(account,FieldAccessRightsEnum.Read) &&
							!field.HasRight(account,FieldAccessRightsEnum.Write))
						{
							throw new LogicException(
								string.Format(
								SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateNoPermissionAddField, 
								field.Name), ServerErrorCodes.NoRightsForTemplate);
						}

						//check for duplicate fieldID in template
						bool fieldExist = false;
						foreach (TemplateField fld in currentTemplateFields)
						{
							if (fld.FieldID == fieldsDetails[i].FieldID)
							{
								fieldExist = true;
								break;
							}
						}
						if (fieldExist)
						{
							throw new LogicException(string.Format(
								SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateFieldIdNotIn, 
								field.Name), ServerErrorCodes.FieldAppearsMoreThanOnce);
						}

						//check that field is not private of another template
						if (field.InheritsFrom != 0 && field.InheritsFrom != templateID)
						{
							// A nonzero InheritsFrom that differs from templateID means the field
							// is private to another template; for example a field with
							// InheritsFrom 10 cannot be added to template 11.
							throw new LogicException(
								string.Format(
								SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateFieldAddInherit, 
								field.Name), ServerErrorCodes.TemplateFieldPrivateAttached);
						}

						//check that parent of lookup is included in the list or already in the template
						if (field.DataType == FieldDataTypeEnum.Lookup && field.LookupParentID != 0)
						{
							// A lookup field with a parent needs that parent either already on the
							// template or elsewhere in this batch, searched in that order, and
							// with the same Usage as the child's entry. A missing parent and a
							// usage mismatch both end with FieldLookupParentNotInTemplate, each
							// with its own message.
							bool parentExist = false;
							bool sameUsage = false;
							foreach (TemplateField fld in currentTemplateFields)
							{
								if (fld.FieldID == field.LookupParentID)
								{
									parentExist = true;
									if (fld.Usage == fieldsDetails[i].Usage)
									{
										sameUsage = true;
									}
									break;
								}
							}
							if (!parentExist)
							{
								for (int j = 0; j < fieldsDetails.Length; j++)
								{
									if (fieldsDetails[j].FieldID == field.LookupParentID)
									{
										parentExist = true;
										if (fieldsDetails[j].Usage == fieldsDetails[i].Usage)
										{
											sameUsage = true;
										}
										break;
									}
								}
							}
							if (!parentExist)
							{
								throw new LogicException(string.Format(
									SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateFieldParentNotIn,
									field.EntityID), ServerErrorCodes.FieldLookupParentNotInTemplate);
							}
							if (!sameUsage)
							{
								throw new LogicException(string.Format(
									SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateFieldParentNotSameUsage,
									field.EntityID), ServerErrorCodes.FieldLookupParentNotInTemplate);
							}
						}
					}

					//call data layer with the list of validated field details
					TemplateCommands.AddFieldMulti(templateID, fieldsDetails);

					Template updatedTemplate = TemplateCache.GetTemplate(templateID, true);

					if (OnAfterAddFieldMulti != null)
					{
						OnAfterAddFieldMulti(this, new AfterAddFieldMultiEventArgs(updatedTemplate));
					}

					RaiseEntityUpdated(updatedTemplate);
					for (int i = 0; i < fieldsDetails.Length; i++)
					{
						// Each added field is also reported as updated, read fresh from
						// FieldCache.
						RaiseEntityUpdated(FieldCache.GetField(fieldsDetails[i].FieldID));
					}

					return updatedTemplate;
				}
				catch (LogicException ex)
				{
					throw;
				}
				catch (System.Data.SqlClient.SqlException ex)
				{
					// A database error whose message contains the private-field text becomes a
					// TemplateFieldPrivateAttached LogicException; any other SQL error is rethrown
					// without being logged here.
					if (ex.Message.IndexOf("Private field already attached to template") >= 0)
					{
						throw new LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateFieldPrivateAttached, ServerErrorCodes.TemplateFieldPrivateAttached);
					}
					throw;
				}
				catch (Exception ex)
				{
					Log.GetLog().Error("AddFieldMulti failed\n\ttemplateID: " + templateID + "\n\tfieldsDetails: " + fieldsDetails, ex);
					throw;
				}
			}
		}

		/// <summary>
		/// Writes per-field enabled, required, usage, key and influencing settings for fields on
		/// the template by splitting the details into parallel arrays aligned by index for
		/// TemplateCommands.SetFieldDetails. The rights check runs only when the array is
		/// non-empty, no events are raised, and the reloaded template is returned.
		/// </summary>
		public Template UpdateTemplateFieldsDetails(long templateID, FieldDetailsForTemplate[] fields)
		{
			if (fields.Length > 0)
			{
				validateAccountCanUpdate(getValidTemplate(templateID), PrincipalCache.GetPrincipal(CommonSessionInfo.GetThreadSession().AccountID));
			}

			//Extract fields from array of CDataFieldDetails
			long[] fieldIDs = new long[fields.Length];
			bool[] isRequired = new bool[fields.Length];
			FieldUsageEnum[] usages = new FieldUsageEnum[fields.Length];
			bool[] enabled = new bool[fields.Length];
			long[] isKeys = new long[fields.Length];
			bool[] isInfluencing = new bool[fields.Length];

			for (int i = 0; i < fields.Length; i++)
			{
				fieldIDs[i] = fields[i].FieldID;
				isRequired[i] = fields[i].IsRequired;
				usages[i] = fields[i].Usage;
				enabled[i] = fields[i].Enabled;
				isKeys[i] = fields[i].IsKey;
				isInfluencing[i] = fields[i].IsInfluencing;
			}

			//Call data layer with individual parameters
			TemplateCommands.SetFieldDetails(templateID, fieldIDs, isRequired, usages, enabled, isKeys, isInfluencing);

			return TemplateCache.GetTemplate(templateID, true);
		}

		/// <summary>
		/// Enables or disables a list of templates. The caller must first pass CheckAccess for
		/// DisableEnableTemplate. When disabling, the loaded IEntityEvents exit points are
		/// consulted per template before the validation block below runs; then every template must
		/// exist and grant the caller WriteData, after which one data-layer call changes them all
		/// and each template gets an update and a distribution event.
		/// </summary>
		public void EnableTemplates(long[] templateIDs, bool enable)
		{
			CommonSessionInfo info = CommonSessionInfo.GetThreadSession();

			//first validate permission
			CheckAccess(info.AccountID, OperationCode.DisableEnableTemplate);

			//we don't raise exit point for enabling a template at this stage
			if (enable == false)
			{
				// The stopwatch spans the whole exit point pass, and its total is traced even when
				// no modules are loaded.
				var exitPointWatch = new System.Diagnostics.Stopwatch();
				var exitPoints = ExitPointsManager.Instance.LoadModules<IEntityEvents>();
				var context = CreateExitPointContext();

				exitPointWatch.Start();

				if (exitPoints.Count > 0)
				{
					//go over each template
					for (var i = 0; i < templateIDs.Length; i++)
					{
						// Each template is converted to a client dataset so exit point modules see
						// the same shape clients send; the single dataset is passed to each module
						// by ref.
						var t = TemplateCache.GetTemplate(templateIDs[i]);

						FieldLookupRelation[] flr = null;

						var processedItems = DataUtil.GetClientTemplateDataSet(
								new List<Template>(new [] { t }),
								ref flr);

						var dsToPass = processedItems[0];

						//perform the exit point
						foreach (var exitPoint in exitPoints)
						{
							IExitPointResult<DataSet> result;
							try
							{
								result = exitPoint.Instance.BeforeTypeEvent(context, EntityEvent.TemplateDisable,
									ref dsToPass);
							}
							catch (Exception ex)
							{
								// A module that throws is reported through HadleExitPointError and
								// skipped, so the other modules and the state change still run.
								HadleExitPointError(exitPoint, ex);
								continue;
							}

							HandleExitPointResult(exitPoint, ItemEvent.ItemDeleted, result);

							//if there is a result, read it and call setTemplateDetails with the result
							if (result != null)
							{
								// With an EditResult the datasets are saved back through
								// UpdateTemplatesAndFields with ignoreExitPoint true, so this save
								// does not run the exit points a second time.
								if (result.Status == ExitPointStatus.EditResult)
								{
									UpdateTemplatesAndFields(info.AccountID, processedItems, true);
								}
							}
						}
					}
				}
				exitPointWatch.Stop();
				TraceExitPointTiming(exitPoints, ItemEvent.ItemDeleted, exitPointWatch.ElapsedMilliseconds);
			}



			using (Log.GetLog().AddWrapperText(info.ToString()))
			{
				try
				{
					//both templateIDs and disable can't be null
					if (templateIDs == null || templateIDs.Length == 0)
					{
						throw new LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateListEmpty, ServerErrorCodes.FieldIdsListMismatch);
					}

					//check enable/disable state of templates
					Template template;
					Principal account = PrincipalCache.GetPrincipal(info.AccountID);

					foreach (long id in templateIDs)
					{
						template = getValidTemplate(id);

						//check rights on template for account
						if (!template.HasRight(account, TemplateAccessRightsEnum.WriteData, true))
						{
							throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateNoAccess, id), ServerErrorCodes.NoRightsForTemplate);
						}
					}

					//call data layer with the list of validated template IDs
					TemplateCommands.EnableTemplates(templateIDs, enable);

					// Drops the caller's cached dashboard template data after the state change has
					// been written.
					SelraNia.Server.Data.Dashboard.TemplateModal.Modal.RemoveFromTemplateCache(info.AccountID);

					List<Template> cachedTemplates = TemplateCache.GetTemplates(templateIDs);

					foreach (Template t in cachedTemplates)
					{
						RaiseEntityUpdated(t);

						// The distribution event type follows the enable flag, and each event
						// carries the caller's account for peer server replication.
						DistributionEventTypeEnum eventType = enable ? DistributionEventTypeEnum.Enable : DistributionEventTypeEnum.Disable;
						//raise distribution for peer server repliaction
						RaiseDistribution(new DistributionEventArgs(info.AccountID, t.EntityID, DistributionEntityTypeEnum.ABEntityType_Template, eventType, StatusEnum.rsSuccess, DistributionModeEnum.Caller, null, info.AccountID));
					}
				}
				catch (LogicException)
				{
					throw;
				}
				catch (Exception ex)
				{
					Log.GetLog().Error("EnableTemplates failed\n\ttemplateIDs: " + UtilitiesFormat.ArrayToString(templateIDs), ex); 
					throw;
				}
			}
		}
		#endregion Template modifications public functions

		#region StateMachine methods
		/// <summary>
		/// Returns the state machine rows for machineID straight from the data layer, with no
		/// session lookup, rights check or logging.
		/// </summary>
		public DataTable GetStateMachine(long machineID)
		{
			return TemplateCommands.GetStateMachine(machineID);
		}
		#endregion StateMachine methods

		#region GetTemplate helper methods
		/// <summary>
		/// Unlike GetTemplate, a missing template is an error here: it throws EntityNotExist. No
		/// rights are checked, so callers pair it with validateAccountCanUpdate or a HasRight test.
		/// </summary>
		protected internal static Template getValidTemplate(long templateID)
		{
			Template template = TemplateCache.GetTemplate(templateID, true);
			if (template == null)
			{
				throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateNotExist, templateID), ServerErrorCodes.EntityNotExist);
			}
			return template;
		}
		#endregion GetTemplate helper methods

		#region Private Helper Functions

		/// <summary>
		/// Hands the dataset's FieldsDefaults table to FieldCommands for this template.
		/// </summary>
		private void ProcessFieldDefaults(long templateID, CTemplateDataset ds)
		{
			FieldCommands.SetFieldsDefaults(templateID, ds.FieldsDefaults);
		}

		/// <summary>
		/// Applies best-practice changes from the dataset row by row. Added practices are created
		/// and the returned ID is used for their actions instead of the dataset's PracticeID;
		/// modified practices are updated in place. Actions are matched to a practice by PracticeID
		/// and parameters to an action by ActionGUID, and each child row is handled according to
		/// its own RowState.
		/// </summary>
		private void ProcessBestPractice(long templateID, CTemplateDataset ds)
		{
			foreach (CTemplateDataset.TemplateBestPracticeRow practiceRow in ds.TemplateBestPractice)
			{
				long newPracticeId = 0;
				switch (practiceRow.RowState)
				{
					case DataRowState.Added:
						newPracticeId = TemplateCommands.CreateTemplatePractice(templateID, (BestPracticeType)practiceRow.PracticeType, practiceRow.Name, practiceRow.HTML);
						break;

					case DataRowState.Modified:
						TemplateCommands.UpdateTemplatePractice(templateID, practiceRow.PracticeID, (BestPracticeType)practiceRow.PracticeType, practiceRow.Name, practiceRow.HTML);
						break;

					case DataRowState.Deleted:
						break;
				}

				DataRow[] actionRows = ds.BestPracticeActions.Select(string.Format("PracticeID={0}", practiceRow.PracticeID));
				foreach (CTemplateDataset.BestPracticeActionsRow actionRow in actionRows)
				{
					switch (actionRow.RowState)
					{
						case DataRowState.Added:
							TemplateCommands.CreateTemplatePracticeAction(templateID, newPracticeId == 0 ? practiceRow.PracticeID : newPracticeId, actionRow.ActionGUID, (BestPracticeActionType)actionRow.ActionType);
							break;

						case DataRowState.Deleted:
							TemplateCommands.DeleteTemplatePracticeAction(templateID, newPracticeId == 0 ? practiceRow.PracticeID : newPracticeId, actionRow.ActionGUID);
							break;
					}

					// Parameters are keyed by the action's GUID rather than a practice ID, so they
					// need no ID mapping when their practice is new.
					DataRow[] paramRows = ds.BestPracticeParams.Select(string.Format("ActionGUID='{0}'", actionRow.ActionGUID));
					foreach (CTemplateDataset.BestPracticeParamsRow paramRow in paramRows)
					{
						switch (paramRow.RowState)
						{
							case DataRowState.Added:
								TemplateCommands.CreateTemplatePracticeActionParam(templateID, actionRow.ActionGUID, (BestPracticeActionParamType)paramRow.ParamType, paramRow.ParamValue);
								break;

							case DataRowState.Modified:
								TemplateCommands.UpdateTemplatePracticeActionParam(templateID, actionRow.ActionGUID, (BestPracticeActionParamType)paramRow.ParamType, paramRow.ParamValue);
								break;

							case DataRowState.Deleted:
								TemplateCommands.DeleteTemplatePracticeActionParam(templateID, actionRow.ActionGUID, (BestPracticeActionParamType)paramRow.ParamType);
								break;
						}
					}
				}
			}
		}

		#endregion Private Helper Functions

		#region Client style functions
		/// <summary>
		/// Builds the client list of templates reachable with the given rights, defaulting to
		/// WriteData, Read or CreateNew when accessRights is null. Owners are gathered without
		/// duplicates and loaded in one PrincipalCache call; each row then carries the owner's name
		/// and whether it is a group, the favorite flag, flags derived from the account's effective
		/// right, the right as an int, the document type and an enabled flag.
		/// </summary>
		public CEntityList GetAllAvailableTemplates(long accountID, TemplateAccessRightsEnum[] accessRights, TemplateState templateState)
		{
			if (accessRights == null)
			{
				accessRights = new TemplateAccessRightsEnum[] { TemplateAccessRightsEnum.WriteData, TemplateAccessRightsEnum.Read, TemplateAccessRightsEnum.CreateNew};
			}
				
			List<Template> templates = TemplateCache.GetTemplates(this.GetAvailableTemplates(accessRights, templateState));

			EntityNameDataSet temp = this.GetFavoriteTemplates();

			ArrayList idList = new ArrayList();
			foreach (Template template in templates)
			{
				if (!idList.Contains(template.OwnerID))
				{
					idList.Add(template.OwnerID);
				}
			}
			Int64 []ownerIDs = new Int64[idList.Count];
			idList.CopyTo(ownerIDs);

			List<Principal> principals = PrincipalCache.GetPrincipals(ownerIDs);

			//create the dataset and add entities the ways they are needed.
			CEntityList cdTemplates = new CEntityList();
			foreach (Template temp1 in templates)
			{
				Principal owner = principals.Find(delegate(Principal x) { return x.EntityID == temp1.OwnerID; });

				// The effective right is computed per template for the accountID argument; in the
				// row, the four flags after the favorite flag are true for WriteData, WriteData,
				// WriteData or Read, and WriteData respectively. Example: a Read right gives
				// false, false, true, false.
				TemplateAccessRightsEnum right = temp1.GetAccessRight(PrincipalCache.GetPrincipal(accountID, true));

				//add template to the list
				cdTemplates.List.AddListRow(
					temp1.EntityID,
					temp1.Timestamp,
					temp1.Name,
					owner.PrincipalName,
					(owner.PrincipalType == PrincipalTypeEnum.Group),
					temp.List.FindByEntityID(temp1.EntityID) != null,
					(right == TemplateAccessRightsEnum.WriteData),
					(right == TemplateAccessRightsEnum.WriteData),
					(right == TemplateAccessRightsEnum.WriteData || right == TemplateAccessRightsEnum.Read),
					(right == TemplateAccessRightsEnum.WriteData),
					(int)right,
					(int)temp1.DocType,
					!temp1.Disabled
				);
			}
			return cdTemplates;
		}

		/// <summary>
		/// Single-template wrapper around GetClientTemplates.
		/// </summary>
		public CTemplateDataset[] GetClientTemplate(long accountID, long templateID)
		{
			return GetClientTemplates(accountID, new long[] { templateID });
		}

		/// <summary>
		/// Converts cached templates to client datasets; when the cache returns null an empty array
		/// is returned instead of null. No rights are checked here.
		/// </summary>
		public CTemplateDataset[] GetClientTemplates(long accountID, long[] templateIDs)
		{
			FieldLookupRelation[] flr = null;
			List<Template> templates = TemplateCache.GetTemplates(templateIDs);
			if (templates == null)
			{
				return new CTemplateDataset[0];
			}
			return DataUtil.GetClientTemplateDataSet(templates, ref flr);
		}

		/// <summary>
		/// Runs the send/receive exchange, then builds one client dataset per template ID it
		/// returns, converting each template on its own and taking element 0 of the result. A null
		/// exchange result gives an empty array.
		/// </summary>
		public CTemplateDataset[] TemplatesSendReceiveThick(long accountID, EntityIDDataSet ds)
		{
			EntityIDDataSet updatedTemplates = TemplatesSendReceive(accountID, ds);
			List<CTemplateDataset> processedTemplates = new List<CTemplateDataset>();
			FieldLookupRelation[] flr = null;

			if (updatedTemplates != null)
			{
				for (int i = 0; i < updatedTemplates.IDS.Count; i++)
				{
					flr = null;
					processedTemplates.Add(
						DataUtil.GetClientTemplateDataSet(
						TemplateCache.GetTemplates(
						new long[] { 
											  updatedTemplates.IDS[i].EntityID })
											  , ref flr)[0]);
				}
			}

			CTemplateDataset[] retVal = new CTemplateDataset[processedTemplates.Count];
			processedTemplates.CopyTo(retVal);
			return retVal;
		}

		/// <summary>
		/// Delegates the ID exchange for accountID to the data layer and returns its result
		/// unchanged.
		/// </summary>
		public EntityIDDataSet TemplatesSendReceive(long accountID, EntityIDDataSet ds)
		{
			EntityIDDataSet retVal = TemplateCommands.TemplatesSendReceive(accountID, ds);
			return retVal;
		}

		/// <summary>
		/// Saves client datasets of existing templates with their fields, lookups, attachments,
		/// rights, defaults and best practices, and returns fresh datasets built from the cache.
		/// The caller must pass CheckAccess for CreateNewTemplate. All writes for all datasets
		/// share one transaction committed only after the last dataset, and update and distribution
		/// events are raised only after that commit.
		/// </summary>
		public CTemplateDataset[] UpdateTemplatesAndFields(long accountID, CTemplateDataset[] cds, bool ignoreExitPoint)
		{
			//validate caller has rights to create templates
			CheckAccess(accountID, OperationCode.CreateNewTemplate);

			//execute exit point before creating a new type.
			var updatedTemplatesForExitPoint = new long[cds.Length];

			// With ignoreExitPoint false, each loaded module's BeforeTypeEvent runs for each
			// dataset in turn, and the total time is traced once.
			if (!ignoreExitPoint)
			{
				var exitPointWatch = new System.Diagnostics.Stopwatch();
				var exitPoints = ExitPointsManager.Instance.LoadModules<IEntityEvents>();
				var context = CreateExitPointContext();

				exitPointWatch.Start();

				for (var i = 0; i < cds.Length; i++)
				{
					foreach (var exitPoint in exitPoints)
					{
						IExitPointResult<DataSet> result;
						try
                        {
                            // cds[i] is passed by ref, so a module may replace the dataset that is
                            // saved below.
                            result = exitPoint.Instance.BeforeTypeEvent(context, EntityEvent.UpdateTemplateAndFields,
                                ref cds[i]);
                        }
                        catch (Exception ex)
						{
							HadleExitPointError(exitPoint, ex);
							continue;
						}

						// Each module result goes to HandleExitPointResult; a module that threw
						// has already been skipped by the continue.
						HandleExitPointResult(exitPoint, EntityEvent.UpdateTemplateAndFields, result);
					}
				}
				exitPointWatch.Stop();
				TraceExitPointTiming(exitPoints, EntityEvent.UpdateTemplateAndFields, exitPointWatch.ElapsedMilliseconds);
			}


			using (ConnectionContext conn = ConnectionContext.Current)
			{
				try
				{
					conn.Open();
					// create transaction for the following read/write operation
					conn.BeginTransaction("UpdateTemplatesAndFields");
					//updated fields will contain the fields in the order they are received
					for (int ctr = 0; ctr < cds.Length; ctr++)
					{
						// Only the first Template row of each dataset is used.
						CTemplateDataset.TemplateRow row = (CTemplateDataset.TemplateRow)cds[ctr].Template.Rows[0];
						if (row == null)
						{
							throw new ArgumentException("Template table is empty");
						}

						if (row.TemplateID <= 0)
						{
							throw new ArgumentException("Template ID should be positive");
						}
							
						Template currentTemplate = TemplateCache.GetTemplate(row.TemplateID);

						if (currentTemplate == null)
						{
							throw new LogicException("Failed retrieving existing template " + row.TemplateID, ServerErrorCodes.EntityNotExist);
						}

						// Rejects the save when the row's TStamp fails ValidateTimestampForUpdate
						// against the cached template, before any write for this dataset.
						ValidateTimestampForUpdate(currentTemplate, row.TStamp);

						// Collected per index so the events after commit and the returned datasets
						// cover the same templates in input order.
						updatedTemplatesForExitPoint[ctr] = currentTemplate.EntityID;

						// The lifecycle mode is fixed for an existing template; a dataset that
						// flips FullLifeCycle aborts the whole batch and its transaction.
						if (currentTemplate.FullLifeCycle != cds[ctr].FullLifeCycle)
						{
							throw new InvalidOperationException("Lifecycle can't be changed on existing type.");
						}
						
						// The seven principal list columns go to DataUtil.ResolveUsers as one list
						// and are written back by position, so the order of these Add calls must
						// match the assignments that follow.
						List<string> principalArrays = new List<string>();

						principalArrays.Add(cds[ctr].Template[0].TaskTo);
						principalArrays.Add(cds[ctr].Template[0].TaskCC);
						principalArrays.Add(cds[ctr].Template[0].DecisionTo);
						principalArrays.Add(cds[ctr].Template[0].DecisionCC);
						principalArrays.Add(cds[ctr].Template[0].MeetingParticipants);
						principalArrays.Add(cds[ctr].Template[0].MeetingAbsents);
						principalArrays.Add(cds[ctr].Template[0].MeetingDistribution);

						DataUtil.ResolveUsers(
							cds[ctr],
							cds[ctr].Principals,
							cds[ctr].Principals.PrincipalIDColumn,
							cds[ctr].Principals.EmailColumn,
							cds[ctr].Principals.PrincipalNameColumn,
							principalArrays);

						cds[ctr].Template[0].TaskTo					= principalArrays[0];
						cds[ctr].Template[0].TaskCC					= principalArrays[1];
						cds[ctr].Template[0].DecisionTo				= principalArrays[2];
						cds[ctr].Template[0].DecisionCC				= principalArrays[3];
						cds[ctr].Template[0].MeetingParticipants		= principalArrays[4];
						cds[ctr].Template[0].MeetingAbsents			= principalArrays[5];
						cds[ctr].Template[0].MeetingDistribution		= principalArrays[6];

						// For a modified row each detail is passed to SetIfDirty with the
						// template's current value and the row's value. For other row states the
						// mask only gets the attachment, lifecycle and version-gated fields set
						// below.
						TemplateDetails details = new TemplateDetails();

						if (row.RowState == DataRowState.Modified)
						{
							details.SetIfDirty(TemplateDetailsValidFields.CreatorForm, currentTemplate.CreatorForm, row.CreatorForm);
							if (!row.IsDisabledNull()) 
							{
								details.SetIfDirty(TemplateDetailsValidFields.Disabled, currentTemplate.Disabled, row.Disabled);
							}
							if (!row.IsIsRightToLeftNull()) 
							{
								details.SetIfDirty(TemplateDetailsValidFields.IsRightToLeft, currentTemplate.IsRightToLeft, row.IsRightToLeft);
							}
							details.SetIfDirty(TemplateDetailsValidFields.Name, currentTemplate.Name, row.Name);
							details.SetIfDirty(TemplateDetailsValidFields.RecipientForm, currentTemplate.RecipientForm, row.RecipientForm);
							details.SetIfDirty(TemplateDetailsValidFields.TaskTo, currentTemplate.TaskTo, UtilitiesFormat.CommaSeperatedLongsToArray(row.TaskTo)); 
							details.SetIfDirty(TemplateDetailsValidFields.TaskCC, currentTemplate.TaskCC, UtilitiesFormat.CommaSeperatedLongsToArray(row.TaskCC));
							details.SetIfDirty(TemplateDetailsValidFields.DecisionTo, currentTemplate.DecisionTo, UtilitiesFormat.CommaSeperatedLongsToArray(row.DecisionTo));
							details.SetIfDirty(TemplateDetailsValidFields.DecisionCC, currentTemplate.DecisionCC, UtilitiesFormat.CommaSeperatedLongsToArray(row.DecisionCC));
							details.SetIfDirty(TemplateDetailsValidFields.MeetingParticipants, currentTemplate.MeetingParticipants, UtilitiesFormat.CommaSeperatedLongsToArray(row.MeetingParticipants));
							details.SetIfDirty(TemplateDetailsValidFields.MeetingAbsents, currentTemplate.MeetingAbsents, UtilitiesFormat.CommaSeperatedLongsToArray(row.MeetingAbsents));
							details.SetIfDirty(TemplateDetailsValidFields.MeetingDistribution, currentTemplate.MeetingDistribution, UtilitiesFormat.CommaSeperatedLongsToArray(row.MeetingDistribution));
							details.SetIfDirty(TemplateDetailsValidFields.DocType, currentTemplate.DocType, row.DocType);
							details.SetIfDirty(TemplateDetailsValidFields.Description, currentTemplate.Description, row.Description);
							details.SetIfDirty(TemplateDetailsValidFields.DefaultSubject, currentTemplate.DefaultSubject, row.DefaultSubject);
							details.SetIfDirty(TemplateDetailsValidFields.DefaultDescription, currentTemplate.DefaultDescription, row.DefaultDescription);
							details.SetIfDirty(TemplateDetailsValidFields.HasDueDate, currentTemplate.HasDueDate, row.HasDueDate);
							details.SetIfDirty(TemplateDetailsValidFields.DefaultDuration, currentTemplate.DefaultDuration, row.DefaultDuration);
							details.SetIfDirty(TemplateDetailsValidFields.AllowReject, currentTemplate.AllowReject, row.AllowReject);
							details.SetIfDirty(TemplateDetailsValidFields.AllowSkipPendingApproval, currentTemplate.AllowSkipPendingApproval, row.AllowSkipPendingApproval);
							details.SetIfDirty(TemplateDetailsValidFields.AllowForward, currentTemplate.AllowForward, row.AllowForward);
							details.SetIfDirty(TemplateDetailsValidFields.AllowModifyCCList, currentTemplate.AllowModifyCCList, row.AllowModifyCCList);
							details.SetIfDirty(TemplateDetailsValidFields.MeetingTemplate, currentTemplate.MeetingTemplate, row.MeetingTemplate);
							details.SetIfDirty(TemplateDetailsValidFields.HasDescription, currentTemplate.HasDescription, row.HasDescription);
						}

						// Rows.Count includes rows marked Deleted, so removing every attachment
						// still sends an attachment list, which then comes back empty.
						if (((DataTable)cds[ctr].TemplateAttachments).Rows.Count > 0)
						{
							details.AttachmentIDs = getTemplateAttachmentsIDs(cds[ctr]);
							details.DetailsMask |= TemplateDetailsValidFields.AttachmentIDs;
						}
						// A template without a full lifecycle always gets NoLifeCycleMachineID as
						// its lifecycle.
						if (!cds[ctr].FullLifeCycle)
						{
							details.Set(TemplateDetailsValidFields.LifeCycleID, TemplateLogic.NoLifeCycleMachineID);
						}

						// can be introduced in any version in which server has support.
						if (CommonSessionInfo.GetThreadSession().ClientVersion >= versionSupportsRequireResponse && !row.IsRequireResponseOnCompleteNull())
						{
							// Set only for clients at or above the threshold and only when the
							// column is non-null, so older clients never change this setting.
							details.Set(TemplateDetailsValidFields.ResponseOnCompleteRequired, row.RequireResponseOnComplete);
						}

						// version 6.8.7 (major = 6, minor = 8, revision = 7) or later
						if (CommonSessionInfo.GetThreadSession().ClientVersion >= versionSupportsParentItem && !row.IsIsParentItemNull())
						{
							details.Set(TemplateDetailsValidFields.IsParentItem, row.IsParentItem);
						}

						// version 8.1.2 onwards.
						if (CommonSessionInfo.GetThreadSession().ClientVersion >= versionSupportsCorrespondenceItem && !row.IsIsCorrespondenceNull())
						{
							details.Set(TemplateDetailsValidFields.IsCorrespondence, row.IsCorrespondence);
						}

						// The recurrence columns share one version gate; within it each column is
						// set only when it is non-null.
						if (CommonSessionInfo.GetThreadSession().ClientVersion >= versionSupportsRecurrentItem)
						{
							if (!row.IsIsRecurrentNull())
							{
								details.Set(TemplateDetailsValidFields.IsRecurrent, row.IsRecurrent);
							}

							if (!row.IsRecurrenceRunTimeNull())
							{
								details.Set(TemplateDetailsValidFields.RecurrenceRunTime, row.RecurrenceRunTime);
							}

							if (!row.IsRecurrenceDurationNull())
							{
								details.Set(TemplateDetailsValidFields.RecurrenceDuration, row.RecurrenceDuration);
							}

							if (!row.IsRecurrenceSubTypeIDNull())
							{
								details.Set(TemplateDetailsValidFields.RecurrenceSubTypeID, row.RecurrenceSubTypeID);
							}
						}

						// Skips the details call entirely when the mask is empty, so an unchanged
						// template causes neither a details write nor its Before/After events.
						if (details.DetailsMask != TemplateDetailsValidFields.None)
						{
							SetTemplateDetails(currentTemplate.EntityID, ref details);
						}

						// Builds parallel principal and right lists for SetAccessRightMulti. Added
						// and Modified rows send their right; Deleted rows are first restored with
						// RejectChanges so PrincipalID can be read, and are sent with None. Rows
						// with a null or None right are remembered and deleted after the loop, so
						// they can still be read in this pass.
						ArrayList principals = new ArrayList();
						ArrayList rights = new ArrayList();
						List<DataRow> deleteRows = new List<DataRow>(cds[ctr].TemplateRights.Rows.Count);

						foreach (CTemplateDataset.TemplateRightsRow dataRow in cds[ctr].TemplateRights.Rows)
						{
							if (dataRow.IsRightNull() || dataRow.Right == (int)TemplateAccessRightsEnum.None)
							{
								deleteRows.Add(dataRow); //mark rows with no rights for removal
								//allow to continue; we'll set the access right below.
							}

							switch (dataRow.RowState)
							{
								case DataRowState.Added:
								case DataRowState.Modified:
									principals.Add(dataRow.PrincipalID);
									rights.Add((TemplateAccessRightsEnum)dataRow.Right);
									break;

								case DataRowState.Deleted:
									dataRow.RejectChanges();
									//set access right to 'None' for the deleted template-principal
									principals.Add(dataRow.PrincipalID);
									rights.Add((TemplateAccessRightsEnum)TemplateAccessRightsEnum.None);
									break;

								default:
									break;
							}
						}

						//remove rows where rights were none or empty above (they will result in access denied for the user, but we need them for the step above..
						foreach (var row1 in deleteRows)
						{
							row1.Delete();
						}

						if (principals.Count > 0)
						{
							long[] principalsArray = new long[principals.Count];
							TemplateAccessRightsEnum[] rightsArray = new TemplateAccessRightsEnum[rights.Count];

							principals.CopyTo(principalsArray);
							rights.CopyTo(rightsArray);

							// Goes through the full SetAccessRightMulti, including its owner, self
							// and All group rules, with accountID as the owner argument.
							SetAccessRightMulti(currentTemplate.EntityID, accountID, principalsArray, rightsArray);
						}

						ArrayList fields = new ArrayList();

						// Only modified field rows are compared here; new field rows are handled
						// by CreateNewFields.
						foreach (CTemplateDataset.FieldsRow fRow in cds[ctr].Fields.Rows)
						{
							if (fRow.RowState == DataRowState.Modified)
							{
								bool forceUpdateField = false;

								//previously block the change of usage if the original usage is rating.
								//now we should allow the change whatever it was.
								if (!Validation.IsEqual(fRow.Usage, fRow[cds[ctr].Fields.UsageColumn, DataRowVersion.Original]))
								{
									// Usage changes are allowed except from NoRating, from Factor
									// or FactorRangesOnly to ValueRange, and from ValueRange to
									// Factor or FactorRangesOnly. Example: Factor to
									// FactorRangesOnly passes and forces a field update;
									// ValueRange to Factor throws FieldTypeCannotBeChanged.
									FieldUsageEnum originalUsage = (FieldUsageEnum)fRow[cds[ctr].Fields.UsageColumn, DataRowVersion.Original];
									FieldUsageEnum newUsage = (FieldUsageEnum)fRow.Usage;

									bool validUsageChange = true;

									if (originalUsage == FieldUsageEnum.NoRating)
									{
										validUsageChange = false;
									}
									else if (originalUsage == FieldUsageEnum.Factor || originalUsage == FieldUsageEnum.FactorRangesOnly)
									{
										if (newUsage == FieldUsageEnum.ValueRange)
										{
											validUsageChange = false;
										}
									}

									//not sure the following is a valid transition, but we will do it anyway.
									if (originalUsage == FieldUsageEnum.ValueRange)
									{
										if (newUsage == FieldUsageEnum.FactorRangesOnly || newUsage == FieldUsageEnum.Factor)
										{
											validUsageChange = false;
										}
									}

									if (!validUsageChange)
									{
										throw new LogicException(
											string.Format("Field type can't be changed from {0} to {1}.", originalUsage, newUsage),
											ServerErrorCodes.FieldTypeCannotBeChanged);
									}

									forceUpdateField = true;
								}

								// IsKey: Mobile and Desktop ignore the value of this field.
								// isInfluencing: Mobile and Desktop ignore the value of this field.
								if (!Validation.IsEqual(fRow.Enabled, fRow[cds[ctr].Fields.EnabledColumn, DataRowVersion.Original], true) ||
									!Validation.IsEqual(fRow.Required, fRow[cds[ctr].Fields.RequiredColumn, DataRowVersion.Original], false) ||
									!Validation.IsEqual(fRow.IsKey, fRow[cds[ctr].Fields.IsKeyColumn, DataRowVersion.Original], false) ||
									!Validation.IsEqual(fRow.IsInfluencing, fRow[cds[ctr].Fields.IsInfluencingColumn, DataRowVersion.Original], false) ||
									forceUpdateField)
								{
									// The details are rebuilt from the row: a null Enabled counts
									// as true, a null Required as false, IsKey is 0 for clients
									// below versionSupportsParentItem or when null, and
									// IsInfluencing is true only for clients at
									// versionSupportsInfluencingField or later with a true value.
									FieldDetailsForTemplate fieldDetails = new FieldDetailsForTemplate();
									fieldDetails.FieldID = fRow.FieldID;
									fieldDetails.Enabled = fRow.IsEnabledNull() || fRow.Enabled;
									fieldDetails.IsRequired = (!fRow.IsRequiredNull()) && fRow.Required;
									fieldDetails.Usage = (FieldUsageEnum)fRow.Usage;
									fieldDetails.IsKey = CommonSessionInfo.GetThreadSession().ClientVersion < versionSupportsParentItem || fRow.IsIsKeyNull() ? 0 : fRow.IsKey;
									fieldDetails.IsInfluencing = CommonSessionInfo.GetThreadSession().ClientVersion >= versionSupportsInfluencingField && !fRow.IsIsInfluencingNull() && fRow.IsInfluencing;

									fields.Add(fieldDetails);
								}
							}
						}

						FieldDetailsForTemplate[] fieldDetailsForTemplate = new FieldDetailsForTemplate[fields.Count];
						fields.CopyTo(fieldDetailsForTemplate);

						//*** 1. update fields details (usage, isRequired, and enabled)
						UpdateTemplateFieldsDetails(currentTemplate.EntityID, fieldDetailsForTemplate);

						//*** 2. add new fields
						Dictionary<long, long> newFieldIDTranslation = CreateNewFields(cds[ctr], currentTemplate, true);

						//*** 3. Save new/updated lookup values
						SaveLookups(cds[ctr], newFieldIDTranslation);

						// Read from the dataset row, which passed the positive-ID check above, so
						// defaults and best practices are keyed to that template.
						long templateId = cds[ctr].Template[0].TemplateID;

						//*** 5. process field defaults ***
						ProcessFieldDefaults(templateId, cds[ctr]);

						//*** 6. process best practice - add, update, delete
						ProcessBestPractice(templateId, cds[ctr]);
					}

					//return the updated dataset to the caller


					conn.Commit();

					// After the commit the templates are read again from the cache, so the events,
					// the feature usage JSON and the returned datasets reflect the saved state.
					List<Template> updatedTemplates = TemplateCache.GetTemplates(updatedTemplatesForExitPoint);

					foreach (Template t in updatedTemplates)
					{
						RaiseEntityUpdated(t);
						//raise distribution for peer server replication
						RaiseDistribution(new DistributionEventArgs(accountID, t.EntityID, DistributionEntityTypeEnum.ABEntityType_Template, DistributionEventTypeEnum.Update, StatusEnum.rsSuccess, DistributionModeEnum.Caller, null, accountID));

						FeatureLogic.Instance.LogFeatureUsage(FeatureCode.TemplateUpdate, t.EntityID, JSONHelper.ToJSON(t.Data));
					}

					FieldLookupRelation[] fieldLookupRelations = null;

					//get the processed dataset to return to the client
					return DataUtil.GetClientTemplateDataSet(
						TemplateCache.GetTemplates(updatedTemplatesForExitPoint), ref fieldLookupRelations);
				}
				catch (LogicException)
				{
					throw;
				}
				catch (Exception ex)
				{
					// Only failures other than LogicException go through
					// HandleExceptionWithinContext with the connection; the finally block closes
					// the connection on every path.
					HandleExceptionWithinContext(conn, ex);
					throw;
				}
				finally
				{
					conn.Close();
				}
			}
		}

		/// <summary>
		/// Create any new fields and return a lookup table mapping the passed
		/// in field ids to the returned field ids.
		/// </summary>
		private Dictionary<long, long> CreateNewFields(CTemplateDataset ds, Template template, bool fromUpdate)
		{
			// Orders the dataset's field rows so a parent created in this save precedes its
			// children, then walks them: existing fields go through updateFieldDetails, new ones
			// through FieldLogic.CreateField with their negative dataset IDs mapped to the real
			// IDs. New public fields are then attached with AddFieldMulti, disabled ones are
			// disabled, and the template is resorted if its sort indexes differ from the
			// dataset's.
			CommonSessionInfo session = CommonSessionInfo.GetThreadSession();
			SettingsCollection settingsCollection;

			Dictionary<long, long> fieldIDTranslation = new Dictionary<long, long>();
			long fieldID;

			//put in a list of field details objects. We will add the fields for this template one by one
			//using the regular AddFieldMulti methods. We do that so we will get the required security checking etc.
			ArrayList fieldDetails = new ArrayList();

			CTemplateDataset.FieldPropertiesRow[] propertyRows;

			//sort index of each field, by field ID
			HybridDictionary fieldSortIndexes = new HybridDictionary();
			//field IDs, by sort index
			SortedList sortedFieldIDs = new SortedList();
			//fields to be disabled after they are added to the template
			List<long> disableFieldIDArray = new List<long>();

			// Add fields sorted by SortIndex and by Parent, this way
			// the parent fields will be created before their children
			CTemplateDataset.FieldsRow[] fieldRows;
			int addedRows;

			// Sort by Indents
			List<CTemplateDataset.FieldsRow> indentSortedFieldRows = new List<CTemplateDataset.FieldsRow>();
			// Repeated passes add each unplaced row whose parent row is absent or already placed,
			// whose LookupParentID is an existing field, or which is itself existing (FieldID >
			// 0); passes stop when one adds nothing or all rows are placed. Example: with new
			// child B listed before its new parent A, pass one adds only A and pass two adds B.
			do
			{
				addedRows = 0;
				foreach (CTemplateDataset.FieldsRow fieldRow in ds.Fields.Rows)
				{
					if (!indentSortedFieldRows.Contains(fieldRow)
						&& (fieldRow.FieldsRowParent == null
							|| fieldRow.LookupParentID > 0
							|| indentSortedFieldRows.Contains(fieldRow.FieldsRowParent)
							|| fieldRow.FieldID > 0))
					{
						indentSortedFieldRows.Add(fieldRow);
						addedRows++;
					}
				}
			} while (addedRows > 0 && indentSortedFieldRows.Count < ds.Fields.Rows.Count);

			// Rows still unplaced can only sit in a parent cycle, such as two new fields naming
			// each other as parent; that raises CircularDependency.
			if (indentSortedFieldRows.Count < ds.Fields.Rows.Count)
			{
				throw new LogicException("Failed determining fields' orders. Check for circular dependencies.", ServerErrorCodes.CircularDependency);
			}

			// Renumbers the rows 0..n-1 in SortIndex order before the indexes are read below.
			NormalizeSortIndex(ds);

			fieldRows = indentSortedFieldRows.ToArray();

			foreach (CTemplateDataset.FieldsRow fieldRow in fieldRows)
			{
				// not going to represent rows that will not be saved
				if (fieldRow.RowState == DataRowState.Deleted)
				{
					continue;
				}

				// A field that is disabled yet required is rejected with BusinessRuleException,
				// but only when both columns are non-null.
				if (!fieldRow.IsEnabledNull() && !fieldRow.IsRequiredNull() && !fieldRow.Enabled && fieldRow.Required)
				{
					throw new LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldRequiredDisabled, ServerErrorCodes.BusinessRuleException);
				}

				// if fieldId already exist
				if (fieldRow.FieldID > 0)
				{
					fieldID = fieldRow.FieldID;
					updateFieldDetails(template, fieldRow);
				}
				else
				{
					// A new field may not be placed under a lookup parent that is on the template
					// but disabled.
					if (!fieldRow.IsLookupParentIDNull())
					{
						foreach (TemplateField TFld in template.Fields)
						{
							if (!TFld.Enabled && fieldRow.LookupParentID == TFld.FieldID)
							{
								throw new LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorCannotAddFieldWithDisabledParent, fieldRow.Name, TFld.FieldID), ServerErrorCodes.BusinessRuleException);
							}
						}
					}

					CreateFieldStruct fieldFields = new CreateFieldStruct();
					fieldFields.DataType = (FieldDataTypeEnum)fieldRow.DataType;
					// A null IsPrivate counts as private here.
					fieldFields.IsPrivate = fieldRow.IsIsPrivateNull() || fieldRow.IsPrivate;
					// LookupParentID is 0 when null, a positive ID as is, and a negative dataset
					// ID through fieldIDTranslation, which has the entry because the ordering
					// above created the parent first. Example: parent row -3 created as field 812
					// maps -3 to 812, so a child with LookupParentID -3 gets 812.
					fieldFields.LookupParentID = fieldRow.IsLookupParentIDNull() ? 0 : (fieldRow.LookupParentID > 0 ? fieldRow.LookupParentID : fieldIDTranslation[fieldRow.LookupParentID]);
					fieldFields.Name = fieldRow.Name;
					fieldFields.Description = fieldRow.Description;
					fieldFields.Usage = (FieldUsageEnum)fieldRow.Usage;
					fieldFields.IsRequired = !fieldRow.IsRequiredNull() && fieldRow.Required;

					//If is parent creator invokes SQLTemplate Create; version < versionSupportsParentItem
					fieldFields.IsKey = CommonSessionInfo.GetThreadSession().ClientVersion < versionSupportsParentItem || fieldRow.IsIsKeyNull() ? 0 : fieldRow.IsKey;
					fieldFields.IsInfluencing = CommonSessionInfo.GetThreadSession().ClientVersion >= versionSupportsInfluencingField && !fieldRow.IsIsInfluencingNull() && fieldRow.IsInfluencing;

					// A private field is tied to this template through InheritsFrom and takes the
					// template's owner; a public one keeps the row's OwnerID.
					if (fieldFields.IsPrivate)
					{
						//private field must be a display sub field only of the current template
						fieldFields.InheritsFrom = template.EntityID;
						fieldFields.OwnerID = template.OwnerID;
					}
					else
					{
						fieldFields.OwnerID = fieldRow.OwnerID;
					}

					#region Parse field properties

					//Set the FieldProperties
					propertyRows = fieldRow.GetFieldPropertiesRows();
					// Properties start from an empty collection, are filled from each property row
					// through setFieldProperty and stored as XML.
					settingsCollection = new SettingsCollection();
					for (int rowCtr = 0; rowCtr < propertyRows.Length; rowCtr++)
					{
						setFieldProperty(
							settingsCollection,
							propertyRows[rowCtr].Key,
							propertyRows[rowCtr].Value);
					}

					fieldFields.Properties = settingsCollection.ToXml();

					#endregion Create field with all properties

					//CreateField
					Field newField = GlobalSettings.Logic.FieldLogic.CreateField(fieldFields);
					fieldID = newField.EntityID;
					// Records the dataset-to-real ID mapping used for child fields here and later
					// by SaveLookups.
					fieldIDTranslation[fieldRow.FieldID] = fieldID;
				}

				if (!fieldRow.Enabled)
				{
					disableFieldIDArray.Add(fieldID);
				}

				// Both maps use the normalized SortIndex; sortedFieldIDs, keyed by that index,
				// yields field IDs in display order for SortFields.
				fieldSortIndexes[fieldID] = fieldRow.SortIndex;
				sortedFieldIDs[fieldRow.SortIndex] = fieldID;
					
				//save field details for future AddFieldMulti
				//only for fields that are not private (private fields are created with the InheritsFrom value)
				if (!fromUpdate || fieldRow.RowState == DataRowState.Added)
				{
					// Rows whose IsPrivate is explicitly false are queued for AddFieldMulti, so
					// they pass its validation; private fields are already bound to the template
					// through InheritsFrom and are not queued.
					if (!fieldRow.IsIsPrivateNull() && !fieldRow.IsPrivate)
					{
						var fieldToAdd = new FieldDetailsForTemplate();
						fieldToAdd.FieldID    = fieldID;
						fieldToAdd.IsRequired = fieldRow.Required;
						fieldToAdd.Usage      = (FieldUsageEnum)fieldRow.Usage;
						fieldToAdd.IsKey      = CommonSessionInfo.GetThreadSession().ClientVersion < versionSupportsParentItem || fieldRow.IsIsKeyNull() ? 0 : fieldRow.IsKey;
						fieldToAdd.IsInfluencing = CommonSessionInfo.GetThreadSession().ClientVersion >= versionSupportsInfluencingField && !fieldRow.IsIsInfluencingNull() && fieldRow.IsInfluencing;

						fieldDetails.Add(fieldToAdd);
					}
				}

				//*** save access rights only if the field is public and is newly created
				if (!fromUpdate || fieldRow.RowState == DataRowState.Added)
				{
					// Field rights are saved only for a newly created public field; the caller's
					// own account is left out, and nothing is sent when only the caller had a row.
					if (!fieldRow.IsIsPrivateNull() && !fieldRow.IsPrivate && fieldRow.FieldID <= 0)
					{
						CTemplateDataset.FieldRightsRow[] rightRows = fieldRow.GetFieldRightsRows();
						if (rightRows != null && rightRows.Length > 0)
						{
							ArrayList principals = new ArrayList();
							ArrayList rights = new ArrayList();
							for (int rowCtr = 0; rowCtr < rightRows.Length; rowCtr++)
							{
							    if (rightRows[rowCtr].PrincipalID != session.AccountID)
							    {
							        // don't save the rights for the protocol. The server logic will automatically
							        // grant admin rights for the protocol (it is the creator)
							        principals.Add(rightRows[rowCtr].PrincipalID);
							        rights.Add((FieldAccessRightsEnum)rightRows[rowCtr].Right);
							    }
							}

							long[] principalsArray = new long[principals.Count];
							FieldAccessRightsEnum[] rightsArray = new FieldAccessRightsEnum[rights.Count];

							principals.CopyTo(principalsArray);
							rights.CopyTo(rightsArray);

						    if (rightsArray.Length > 0)
						    {
						        GlobalSettings.Logic.FieldLogic.SetAccessRightMulti(fieldID, principalsArray, rightsArray);
						    }
						}
					}
				}
			}

			//now insert the fields
			if (fieldDetails.Count > 0)
			{
				// AddFieldMulti attaches the public fields and raises its own events; when none
				// are queued the template is just reloaded.
				FieldDetailsForTemplate[] fieldDetailsForTemplate = new FieldDetailsForTemplate[fieldDetails.Count];
				fieldDetails.CopyTo(fieldDetailsForTemplate);
				AddFieldMulti(template.EntityID, fieldDetailsForTemplate);
			}
			else
			{
				template = TemplateCache.GetTemplate(template.EntityID, true);
			}

			if (disableFieldIDArray.Count > 0)
			{
				// Disabled fields are switched off only after AddFieldMulti has attached them to
				// the template.
				long[] fieldIDsArray = disableFieldIDArray.ToArray();
				//don't raise exit point for disable fields at this stage.
				TemplateCommands.FieldSetEnabledStateMulti(template.EntityID, fieldIDsArray, false);
			}

			//check if we need to resort the fields.
			template = TemplateCache.GetTemplate(template.EntityID, true);
			// sortFields stays true while each field found in fieldSortIndexes already has its
			// requested SortIndex; any mismatch sets it false and triggers SortFields with the IDs
			// in normalized order. Fields absent from this dataset are ignored in the comparison.
			bool sortFields = true;
			foreach (TemplateField TFld in template.Fields)
			{
				if (fieldSortIndexes.Contains(TFld.FieldID) && TFld.SortIndex != (int)fieldSortIndexes[TFld.FieldID])
				{
					sortFields = false;
				}
			}
			if (!sortFields)
			{
				long[] fieldIDs = new long[sortedFieldIDs.Count];
				sortedFieldIDs.Values.CopyTo(fieldIDs, 0);
				SortFields(template.EntityID, fieldIDs);
			}
			return fieldIDTranslation;
		}

		/// <summary>
		/// Renumbers field rows by current SortIndex ascending to consecutive values from 0, so
		/// indexes 3, 10, 7 become 0, 2, 1; the keys of sortedFieldIDs in CreateNewFields are
		/// therefore consecutive.
		/// </summary>
		private void NormalizeSortIndex(CTemplateDataset ds)
		{
			DataRow[] dataRows;
			dataRows = ds.Fields.Select("", "SortIndex ASC");

			for (int i = 0; i < dataRows.Length; i++)
			{
				dataRows[i][ds.Fields.SortIndexColumn] = i; //keep the fields adjacent... 
			}
		}

		/// <summary>
		/// Applies a dataset row to an existing field. After a timestamp check against the cached
		/// field, InheritsFrom, privacy, name, description and owner go through SetIfDirty, where a
		/// private row maps to this template as InheritsFrom and to its owner. Property rows change
		/// the field's current settings and are sent as XML only when some row changed,
		/// SetFieldDetails runs only with a non-empty mask, and then a public field's rights are
		/// sent.
		/// </summary>
		private void updateFieldDetails(SelraNia.Common.Entities.Template template, CTemplateDataset.FieldsRow fRow)
		{
			CommonSessionInfo info = CommonSessionInfo.GetThreadSession();
			//update field details
			Field field = FieldCache.GetField(fRow.FieldID);
			if (field == null)
			{
				throw new LogicException("Failed retrieving existing field " + fRow.FieldID, ServerErrorCodes.FieldNotExist);
			}

			ValidateTimestampForUpdate(field, fRow.TStamp);

			FieldDetails details = new FieldDetails();
			details.SetIfDirty(
				FieldDetailsValidFields.InheritsFrom,
				field.InheritsFrom,
				fRow.IsPrivate ? template.EntityID : 0);
			if (!fRow.IsIsPrivateNull())
			{
				details.SetIfDirty(
					FieldDetailsValidFields.IsPrivate,
					field.IsPrivate,
					fRow.IsPrivate);
			}
			details.SetIfDirty(
				FieldDetailsValidFields.Name,
				field.Name,
				fRow.Name);
			details.SetIfDirty(
				FieldDetailsValidFields.Description,
				field.Description,
				fRow.Description);
			details.SetIfDirty(
				FieldDetailsValidFields.OwnerID,
				field.OwnerID,
				fRow.IsPrivate ? template.OwnerID : fRow.OwnerID);

			CTemplateDataset.FieldPropertiesRow[] propertyRows = fRow.GetFieldPropertiesRows();

			//Set the field properties
			if (propertyRows.Length > 0)
			{
				SettingsCollection properties = field.Properties;
				string oldXML = properties.ToXml();
				// Property changes are detected by row state, and the XML taken before the edits
				// is compared with the XML after them.
				bool hasDirtyProperties = false;
				for (int propertyRowCtr = 0; propertyRowCtr < propertyRows.Length; propertyRowCtr++)
				{
					switch (propertyRows[propertyRowCtr].RowState)
					{
						case DataRowState.Added:
						case DataRowState.Modified:
							setFieldProperty(
								properties,
								propertyRows[propertyRowCtr].Key,
								propertyRows[propertyRowCtr].Value);
							hasDirtyProperties = true;
							break;
						case DataRowState.Deleted:
							// A deleted row is restored so its Key can be read, then the setting
							// is removed by passing null.
							propertyRows[propertyRowCtr].RejectChanges();
							setFieldProperty(
								properties,
								propertyRows[propertyRowCtr].Key,
								null);
							hasDirtyProperties = true;
							break;
					}
				}
				if (hasDirtyProperties)
				{
					details.SetIfDirty(
						FieldDetailsValidFields.Properties,
						oldXML,
						properties.ToXml());
				}
			}

			//call setFieldDetails
			if (details.DetailsMask != FieldDetailsValidFields.None)
			{
				GlobalSettings.Logic.FieldLogic.SetFieldDetails(fRow.FieldID, details);
			}

			CTemplateDataset.FieldRightsRow[] rightRows = fRow.GetFieldRightsRows();

			//set the field access rights
			if (fRow.IsPrivate == false && rightRows != null && rightRows.Length > 0)
			{
				// For a public field, Added and Modified rights rows are sent except the caller's
				// own; Deleted rows are restored to read PrincipalID and sent as None, without
				// excluding the caller.
				ArrayList principals = new ArrayList();
				ArrayList rights = new ArrayList();
				for (int rowCtr = 0; rowCtr < rightRows.Length; rowCtr++)
				{
					switch (rightRows[rowCtr].RowState)
					{
						case DataRowState.Added:
						case DataRowState.Modified:
							if (rightRows[rowCtr].PrincipalID != info.AccountID) //don't save for the protocol. the server will always grant admin right
							{
								principals.Add(rightRows[rowCtr].PrincipalID);
								rights.Add((FieldAccessRightsEnum)rightRows[rowCtr].Right);
							}
							break;
						case DataRowState.Deleted:
							rightRows[rowCtr].RejectChanges();
							//set access right to 'None' for the deleted field-principal
							principals.Add(rightRows[rowCtr].PrincipalID);
							rights.Add((FieldAccessRightsEnum)FieldAccessRightsEnum.None);
							break;
					}
				}

				if (principals.Count > 0)
				{
					var principalsArray = new long[principals.Count];
					var rightsArray = new FieldAccessRightsEnum[rights.Count];

					principals.CopyTo(principalsArray);
					rights.CopyTo(rightsArray);

					GlobalSettings.Logic.FieldLogic.SetAccessRightMulti(field.EntityID, principalsArray, rightsArray);
				}
			}
		}

		/// <summary>
		/// Splits key at its first dot into a section name and the key within it, then sets the
		/// value or, when value is null, removes that setting. Example: "A.B.C" addresses section
		/// "A", key "B.C". A key without a dot throws ArgumentException.
		/// </summary>
		private void setFieldProperty(SettingsCollection props, string key, string value)
		{
			int separatorIndex = key.IndexOf('.');
			if (separatorIndex == -1)
			{
				throw new ArgumentException("CDocDataSet.FieldProperties.Key must be in the format of '<section>.<key>' (was " + key + ")");
			}
			SettingsSection section = props[key.Substring(0, separatorIndex)];
			key = key.Substring(separatorIndex + 1);
			if (value == null)
			{
				section.Remove(key);
			}
			else
			{
				section[key] = value;
			}
		}

		/// <summary>
		/// Saves lookup value changes in four stages: changes to existing values per field,
		/// creation of new values with parents first, sort orders once new IDs are known, and
		/// default flags per field. Negative field IDs are mapped through fieldsTranslation from
		/// CreateNewFields, and negative lookup IDs through sortedChanges as new values are
		/// created. Returns at once when the table is null or empty.
		/// </summary>
		private void SaveLookups(CTemplateDataset ds, Dictionary<long, long> fieldsTranslation)
		{
			if (ds.LookupValues == null || ds.LookupValues.Count == 0)
			{
				return;
			}

			// The view holds only added and modified rows, sorted by FieldID so each field's rows
			// are adjacent and can be flushed together when the FieldID changes.
			DataView lookupChangesDV =
				new DataView(
					ds.LookupValues,
					null,
					ds.LookupValues.FieldIDColumn.ColumnName,
					DataViewRowState.Added | DataViewRowState.ModifiedCurrent);

			ArrayList enableLookupIDArray = new ArrayList();
			ArrayList disableLookupIDArray = new ArrayList();
			ListDictionary changedValues = new ListDictionary();
			HybridDictionary changedSortOrders = new HybridDictionary();
			ListDictionary changedSortOrdersByField = new ListDictionary();
			HybridDictionary changedIsDefaults = new HybridDictionary();
			// lastSortOrder is one past the highest explicit sort order seen so far; rows with a
			// null SortOrder take the next value from it. Example: orders 4, null, null give 4, 5
			// and 6.
			int lastSortOrder = 0;
			long fieldID = 0;

			CTemplateDataset.LookupValuesRow row = null;

			int changesCtr = 0;

			if (lookupChangesDV.Count > 0)
			{
				row = (CTemplateDataset.LookupValuesRow)lookupChangesDV[0].Row;
				do
				{
					row = (CTemplateDataset.LookupValuesRow)lookupChangesDV[changesCtr].Row;
					if (row.RowState == DataRowState.Modified)
					{
						// For modified rows each aspect is compared with its Original version and
						// only the changed ones are queued.
						bool enabledValue = row.Enabled;
						if (!enabledValue.Equals(row[ds.LookupValues.EnabledColumn, System.Data.DataRowVersion.Original]))
						{
							if (row.Enabled)
							{
								enableLookupIDArray.Add(row.LookupID);
							}
							else
							{
								disableLookupIDArray.Add(row.LookupID);
							}
						}
						if (!Validation.IsEqual(row.Value, row[ds.LookupValues.ValueColumn, System.Data.DataRowVersion.Original]))
						{
							changedValues[row.LookupID] = row.Value;
						}
						if (!Validation.IsEqual(row.SortOrder, row[ds.LookupValues.SortOrderColumn, System.Data.DataRowVersion.Original]))
						{
							if (row.IsSortOrderNull())
							{
								changedSortOrdersByField[row.LookupID] = lastSortOrder++;
							}
							else
							{
								if (row.SortOrder >= lastSortOrder)
								{
									lastSortOrder = row.SortOrder + 1;
								}
								changedSortOrdersByField[row.LookupID] = row.SortOrder;
							}
						}
						if (!row.IsIsDefaultNull() && !Validation.IsEqual(row.IsDefault, row[ds.LookupValues.IsDefaultColumn, System.Data.DataRowVersion.Original]))
						{
							changedIsDefaults[row.LookupID] = row.IsDefault;
						}
					}
					else
					{
						// Added rows always get a sort order entry and are queued as default only
						// when IsDefault is true; their text is created later, in the ordered add
						// stage.
						if(row.IsSortOrderNull())
						{
							changedSortOrdersByField[row.LookupID] = lastSortOrder++;
						}
						else
						{
							if (row.SortOrder >= lastSortOrder)
							{
								lastSortOrder = row.SortOrder + 1;
							}
							changedSortOrdersByField[row.LookupID] = row.SortOrder;
						}
						if (!row.IsIsDefaultNull() && row.IsDefault)
						{
							changedIsDefaults[row.LookupID] = true;
						}
					}

					int nextRowIndex = changesCtr + 1;
					// The current row is the last of its field when it ends the view or the next
					// row has another FieldID; the queued enable, disable and value changes are
					// then sent for that field and cleared, while sort orders are kept per field
					// in changedSortOrders until new lookups have real IDs.
					if ( (nextRowIndex == lookupChangesDV.Count) || (row.FieldID) != ((CTemplateDataset.LookupValuesRow)lookupChangesDV[nextRowIndex].Row).FieldID)
					{
						//this is the last change row of the current field, process all the changes and fetch the next field's changes
						fieldID = (row.FieldID > 0) ? row.FieldID : fieldsTranslation[row.FieldID];

						if (enableLookupIDArray.Count > 0)
						{
							long[] lookupIDArray = new long[enableLookupIDArray.Count];
							enableLookupIDArray.CopyTo(lookupIDArray);
							GlobalSettings.Logic.LookupValueLogic.SetEnabledStateMulti(lookupIDArray, true);
							enableLookupIDArray.Clear();
						}

						if (disableLookupIDArray.Count > 0)
						{
							long[] lookupIDArray = new long[disableLookupIDArray.Count];
							disableLookupIDArray.CopyTo(lookupIDArray);
							GlobalSettings.Logic.LookupValueLogic.SetEnabledStateMulti(lookupIDArray, false);
							disableLookupIDArray.Clear();
						}

						if (changedValues.Count > 0)
						{
							long[] lookupIDArray = new long[changedValues.Count];
							string[] lookupValues = new string[changedValues.Count];
							changedValues.Keys.CopyTo(lookupIDArray, 0);
							changedValues.Values.CopyTo(lookupValues, 0);
							GlobalSettings.Logic.LookupValueLogic.SetLookupValues(fieldID, lookupIDArray, lookupValues);
							changedValues.Clear();
						}

						if (changedSortOrdersByField.Count > 0)
						{
							changedSortOrders[fieldID] = changedSortOrdersByField;
							changedSortOrdersByField = new ListDictionary();
						}
					}
					changesCtr++;
				} while (changesCtr < lookupChangesDV.Count);
			}

			#region ordering the changes for addLookupValue, to make sure all parents are created before the children

			//We need to add lookups for a field sequentially (according to their parent id and by DESC). This way
			//we'll know the id of the new lookup's parent.
			string parentCol = ds.LookupValues.ParentLookupIDColumn.ColumnName;
			// Sorting ParentLookupID descending puts positive parent IDs first, then 0, then
			// negative ones, so a new parent with parent 0 is grouped before its new children.
			// Null parents are set to 0 in a copy so the sort treats them as top level without
			// touching the dataset itself.
			string sortString = parentCol + " DESC";

			DataTable backup = ((DataTable)ds.LookupValues).Copy();
			foreach (DataRow thisRow in backup.Rows)
			{
				if (thisRow.RowState != DataRowState.Deleted)
				{
					if (thisRow.IsNull(parentCol))
					{
						thisRow[parentCol] = 0;
					}
				}
			}

			// Only added rows are ordered; a row is taken once its parent row is absent, its
			// ParentLookupID is nonzero, or its parent was already taken. Rows left over raise
			// CircularDependency.
			DataView lookupAddedDV = new DataView(backup, null, sortString, DataViewRowState.Added);
			ArrayList sortedValues = new ArrayList();
			if (lookupAddedDV.Count > 0)
			{
				HybridDictionary valuesLogged = new HybridDictionary(lookupAddedDV.Count);
				int addedRows;
				do
				{
					addedRows = 0;
					foreach (DataRowView dr in lookupAddedDV)
					{
						row = (CTemplateDataset.LookupValuesRow)dr.Row;
						if (!valuesLogged.Contains(row))
						{
							if (row.LookupValuesRowParent == null || row.ParentLookupID != 0 || valuesLogged.Contains(row.LookupValuesRowParent))
							{
								sortedValues.Add(row);
								valuesLogged[row] = true;
							}
						}
					}
				} while (addedRows > 0 && sortedValues.Count < lookupAddedDV.Count);

				if (sortedValues.Count < lookupAddedDV.Count)
				{
					throw new LogicException("Failed to determine lookup save order. Check for circular dependencies.",
						ServerErrorCodes.CircularDependency);
				}
			}
			#endregion ordering the changes for addLookupValue, to make sure all parents are created before the children

			long parentID = 0;
			long lastParentID = 0;
			long lastFieldID = 0;
			HybridDictionary sortedChanges = new HybridDictionary(sortedValues.Count);
			HybridDictionary currentParentValues = new HybridDictionary();
			if (sortedValues.Count > 0)
			{
				// The loop runs one step past the end so the final group is flushed. Consecutive
				// rows sharing parent and field form a group; when either changes, the finished
				// group's texts go to AddLookupValueMulti under lastFieldID and lastParentID.
				for (int i = 0; i <= sortedValues.Count; i++)
				{
					//save the last parent id to compare with
					lastParentID = parentID;
					lastFieldID = fieldID;
					if (i < sortedValues.Count)
					{
						row = (CTemplateDataset.LookupValuesRow)sortedValues[i];
						//save the parentId and fieldID for the next comparison
						parentID = row.IsParentLookupIDNull() ? 0 : row.ParentLookupID;
						fieldID = (row.FieldID > 0) ? row.FieldID : fieldsTranslation[row.FieldID];
					}
					if (parentID != lastParentID || i == 0 || i == sortedValues.Count || fieldID != lastFieldID)
					{
						//add the current list of sorted values
						if (currentParentValues.Count > 0)
						{
							string[] lookupValues = new string[currentParentValues.Count];
							currentParentValues.Keys.CopyTo(lookupValues, 0);

							// A negative parent is a dataset ID created in an earlier group.
							// Example: new parent row -1 is created as 905, storing -1 to 905 in
							// sortedChanges, so the later group of children with parent -1 is
							// added under 905.
							lastParentID = (lastParentID < 0) ? (long)sortedChanges[lastParentID] : lastParentID;
							List<LookupValue> newLookupValues = GlobalSettings.Logic.LookupValueLogic.AddLookupValueMulti(lastFieldID, lastParentID, lookupValues);
							enableLookupIDArray.Clear();
							disableLookupIDArray.Clear();
							foreach (LookupValue newLookup in newLookupValues)
							{
								//if the returns value is in the list the item was NOT in the database.
								//maps "New" to new real IDs
								if (currentParentValues[newLookup.Value] != null)
								{
									// A returned value whose text matches a group key is mapped
									// from its dataset ID to its real ID, and its enabled state is
									// corrected when it differs from the dataset row. Because
									// groups are keyed by text, two added rows with the same text
									// under one parent collapse into one entry holding the later
									// row's ID.
									long dummyID = (long)currentParentValues[newLookup.Value];
									if (currentParentValues[newLookup.Value] != null)
									{
										sortedChanges[dummyID] = newLookup.EntityID;
									}

									if (ds.LookupValues.FindByLookupID(dummyID).Enabled)
									{
										if (!newLookup.Enabled)
										{
											enableLookupIDArray.Add(newLookup.EntityID);
										}
									}
									else
									{
										if (newLookup.Enabled)
										{
											disableLookupIDArray.Add(newLookup.EntityID);
										}
									}
								}
							}

							if (enableLookupIDArray.Count > 0)
							{
								long[] lookupIDArray = new long[enableLookupIDArray.Count];
								enableLookupIDArray.CopyTo(lookupIDArray);
								GlobalSettings.Logic.LookupValueLogic.SetEnabledStateMulti(lookupIDArray, true);
								enableLookupIDArray.Clear();
							}
							if (disableLookupIDArray.Count > 0)
							{
								long[] lookupIDArray = new long[disableLookupIDArray.Count];
								disableLookupIDArray.CopyTo(lookupIDArray);
								GlobalSettings.Logic.LookupValueLogic.SetEnabledStateMulti(lookupIDArray, false);
								disableLookupIDArray.Clear();
							}
						}
						currentParentValues.Clear();
					}
					if (i < sortedValues.Count)
					{
						currentParentValues[row.Value] = row.LookupID;
					}
				}
			}

			foreach (DictionaryEntry entry in changedSortOrders)
			{
				// Sort orders are applied per field after all new lookups exist; IDs of zero or
				// less are dataset IDs and are translated through sortedChanges.
				fieldID = (long)entry.Key;
				changedSortOrdersByField = (ListDictionary)entry.Value;
				long[] lookupIDArray = new long[changedSortOrdersByField.Count];
				int[] lookupSortOrderArray = new int[changedSortOrdersByField.Count];
				changedSortOrdersByField.Keys.CopyTo(lookupIDArray, 0);
				changedSortOrdersByField.Values.CopyTo(lookupSortOrderArray, 0);
				for (int i = 0; i < lookupIDArray.Length; i++)
				{
					if (lookupIDArray[i] <= 0)
					{
						lookupIDArray[i] = (long)sortedChanges[lookupIDArray[i]];
					}
				}
				GlobalSettings.Logic.LookupValueLogic.SetSortOrder(fieldID, lookupIDArray, lookupSortOrderArray);
			}

			if (changedIsDefaults.Count > 0)
			{
				HybridDictionary isDefaultByField = new HybridDictionary();
				ArrayList lookupValues;
				bool[] relevantIsDefaults;
				// Default flags queued under dataset IDs are moved to the real IDs, then grouped
				// by field through LookupValueCache, so SetFieldDefaultLookups gets one pair of
				// parallel ID and flag arrays per field.
				foreach (long origLookupValueID in sortedChanges.Keys)
				{
					if (changedIsDefaults.Contains(origLookupValueID))
					{
						changedIsDefaults[sortedChanges[origLookupValueID]] = changedIsDefaults[origLookupValueID];
						changedIsDefaults.Remove(origLookupValueID);
					}
				}
				foreach (long lookupValueID in changedIsDefaults.Keys)
				{
					fieldID = LookupValueCache.GetLookupValue(lookupValueID).FieldID;
					lookupValues = (ArrayList)isDefaultByField[fieldID];
					if (lookupValues == null)
					{
						isDefaultByField[fieldID] = lookupValues = new ArrayList();
					}
					lookupValues.Add(lookupValueID);
				}
				// finally call the logic for setting the defaults.
				foreach (DictionaryEntry fieldAndLookupEntry in isDefaultByField)
				{
					lookupValues = (ArrayList)fieldAndLookupEntry.Value;
					long[] relevantLookupValueIDs = new long[lookupValues.Count];
					lookupValues.CopyTo(relevantLookupValueIDs);
					relevantIsDefaults = new bool[relevantLookupValueIDs.Length];
					for (int relevantLookupCtr = 0; relevantLookupCtr < relevantLookupValueIDs.Length; relevantLookupCtr++)
					{
						relevantIsDefaults[relevantLookupCtr] = (bool)changedIsDefaults[relevantLookupValueIDs[relevantLookupCtr]];
					}
					GlobalSettings.Logic.FieldLogic.SetFieldDefaultLookups((long)fieldAndLookupEntry.Key, relevantLookupValueIDs, relevantIsDefaults);
				}
			}
		}

		/// <summary>
		/// Applies attachment row changes and returns the IDs the template keeps. Added rows create
		/// a new attachment, copying the stored data of row.AttachID when the row has no binary
		/// data and AttachID is positive; Unchanged rows keep their ID; Modified rows are updated
		/// and kept; Deleted rows are restored to read AttachID, deleted, and left out of the
		/// result.
		/// </summary>
		private long[] getTemplateAttachmentsIDs(CTemplateDataset ds)
		{
			List<long> retVal = new List<long>();
			long attachID;

			foreach (CTemplateDataset.TemplateAttachmentsRow row in ((DataTable)ds.TemplateAttachments).Rows)
			{
				switch (row.RowState)
				{
					case DataRowState.Added:
						byte[] existingData = !row.IsBinaryDataNull() || row.AttachID <= 0 ? null : GlobalSettings.Logic.DocLogic.GetAttachmentData(row.AttachID);

						attachID = GlobalSettings.Logic.DocLogic.AddAttachment(
							0,
							row.Name,
							(AttachmentTypeEnum)row.AttachType,
							row.Notes,
							row.IsBinaryDataNull() ? existingData : row.BinaryData,
							row.IsDisplayTextNull() ? null : row.DisplayText,
							false,
							"",
							0);
						retVal.Add(attachID);
						break;
					case DataRowState.Unchanged:
						retVal.Add(row.AttachID);
						break;
					case DataRowState.Deleted:
						row.RejectChanges();
						GlobalSettings.Logic.DocLogic.DeleteAttachment(row.AttachID);
						break;
					case DataRowState.Modified:
						GlobalSettings.Logic.DocLogic.UpdateAttachment(
							row.AttachID,
							row.Name,
							row.IsNotesNull() ? null : row.Notes,
							row.IsBinaryDataNull() ? null : row.BinaryData,
							row.IsDisplayTextNull() ? null : row.DisplayText,
							(AttachmentTypeEnum)row.AttachType);
						retVal.Add(row.AttachID);
						break;
				}
			}

			return retVal.ToArray();
		}

		/// <summary>
		/// Minimum client versions for the gated template and field settings; the session's
		/// ClientVersion is compared with these through Version's &gt;= operator.
		/// </summary>
		private static readonly Version versionSupportsRequireResponse = new Version("6.7.0.0");
		private static readonly Version versionSupportsParentItem      = new Version("6.8.7.0");
		private static readonly Version versionSupportsInfluencingField = new Version("8.1.0.0");
		private static readonly Version versionSupportsCorrespondenceItem = new Version("8.1.2.0");
		private static readonly Version versionSupportsRecurrentItem = new Version("8.1.3.0");

		#endregion Private Helper Functions
	}
}
