namespace SelraNia.Server.Logic
{
	using System;
	using System.Linq;
	using System.Collections.Generic;

	using SelraNia.Common.Entities;
	using logs = SelraNia.Common.Logging;
	using db = SelraNia.Server.Data;
	using types = SelraNia.Common.Types;
	using utils = SelraNia.Common.Utilities;
	using resMes = SelraNia.Shared.Resources.Messages;

	/// <summary>
	/// Server logic for fields. Each action raises its Before event, checks rights and input,
	/// writes through FieldCommands and re-reads the field from FieldCache before raising its After
	/// event.
	/// </summary>
	public class FieldLogic : StandAloneLogic, SelraNia.Common.API.IFieldLogic
	{
		#region events
		/// <summary>
		/// A Before handler can set Cancel, and the action then throws a CancelByLogic
		/// LogicException that carries args.Message.
		/// </summary>
		public event BeforeCreateFieldHandler OnBeforeCreateField = null;
        public delegate void BeforeCreateFieldHandler(object sender, BeforeCreateFieldEventArgs args);
		public event AfterCreateFieldHandler OnAfterCreateField = null;
        public delegate void AfterCreateFieldHandler(object sender, AfterCreateFieldEventArgs args);
		public event BeforeSetFieldDetailsHandler OnBeforeSetFieldDetails = null;
        public delegate void BeforeSetFieldDetailsHandler(object sender, BeforeSetFieldDetailsEventArgs args);
		public event AfterSetFieldDetailsHandler OnAfterSetFieldDetails = null;
        public delegate void AfterSetFieldDetailsHandler(object sender, AfterSetFieldDetailsEventArgs args);
		public event BeforeSetFieldAccessRightMultiHandler OnBeforeSetFieldAccessRightMulti = null;
        public delegate void BeforeSetFieldAccessRightMultiHandler(object sender, BeforeSetFieldAccessRightMultiEventArgs args);
		public event AfterSetFieldAccessRightMultiHandler OnAfterSetFieldAccessRightMulti = null;
        public delegate void AfterSetFieldAccessRightMultiHandler(object sender, AfterSetFieldAccessRightMultiEventArgs args);
        #endregion


		#region action wrappers
		/// <summary>
		/// Creates a new field.
		/// </summary>
		/// <returns>
		/// A field object representing the new field.
		/// </returns>
		public Field CreateField(types.CreateFieldStruct details)
		{
			types.CommonSessionInfo sessionInfo = types.CommonSessionInfo.GetThreadSession();
			using(logs.Log.GetLog().AddWrapperText(sessionInfo.ToString()))
			{
				types.CreateFieldStruct localDetails = details;
				try
				{
					if (OnBeforeCreateField != null)
					{
						BeforeCreateFieldEventArgs args = new BeforeCreateFieldEventArgs(details);
						OnBeforeCreateField(this, args);
						if (args.Cancel)
						{
							throw new logs.LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorCancelByLogic, args.Message), logs.ServerErrorCodes.CancelByLogic); //{0}
						}
					}
					types.SettingsCollection properties = null;
					// An XML parse failure, recognised by its message text, becomes an InvalidXml
					// LogicException. Any other failure is logged with the details and rethrown.
					try
					{
						if (details.Properties == null)
							properties = new types.SettingsCollection();
						else
							properties = new types.SettingsCollection(details.Properties);
					}
					catch (Exception ex)
					{
                        if (ex.Message.IndexOf("Failed to parse XML") != -1)
                            throw new logs.LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorInvalidXml, logs.ServerErrorCodes.InvalidXml);
                        else
						    logs.Log.GetLog().Error("CreateField failed\n\tdetails: " + details.ToString(), ex);
						throw;
					}
					details.Validate();

					Principal account = PrincipalCache.GetPrincipal(sessionInfo.AccountID);
					Template parentTemplate = null;
					// A field that inherits from a template must be private, the account needs
					// View on the template, and the owner must match the template's owner. An
					// owner of 0 is filled in from the template.
					if (details.InheritsFrom != 0)
					{
						if (details.InheritsFrom != 0 && !details.IsPrivate)
						{
							throw new logs.LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldOnlyPrivateCanInherits, logs.ServerErrorCodes.ObjectServerLogic); //"Only private fields can inherit from a template"
						}
						parentTemplate = TemplateLogic.getValidTemplate(details.InheritsFrom);
						if (!parentTemplate.HasRight(account, types.TemplateAccessRightsEnum.View, true))
						{
							throw new logs.LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorTemplateNoRight, logs.ServerErrorCodes.InsufficientRights); //"Account has no right for action"
						}
						if (details.OwnerID == 0)
						{
							details.OwnerID = parentTemplate.OwnerID;
						}
						else if (details.OwnerID != parentTemplate.OwnerID)
						{
							throw new logs.LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldOwnerInherits, logs.ServerErrorCodes.ObjectServerLogic); //"Field with inherits must have the same owner as the parent template."
						}
					}
					// Without a template, a missing owner is rejected.
					if (details.OwnerID == 0)
					{
						if (parentTemplate != null && details.InheritsFrom != 0)
						{
							details.OwnerID = parentTemplate.OwnerID;
						}
						else
						{
							throw new logs.LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldNoOwner, logs.ServerErrorCodes.MissingRequiredValue); //"No owner is specified."
						}
					}
					Principal owner = PrincipalLogic.GetValidPrincipal(details.OwnerID);
					// The account's right on the owner is checked only for fields that do not
					// inherit. Inheriting fields rely on the template View check above.
					if (details.InheritsFrom == 0)
					{
						validateAccountRightOnOwner(owner, account);
					}

					// LookupParentID is cleared, not rejected, for any type other than Lookup.
					if (details.DataType != types.FieldDataTypeEnum.Lookup && details.LookupParentID != 0)
					{
						details.LookupParentID = 0;
					}

					// A Lookup field may be linked only to another Lookup field.
					if (details.DataType == types.FieldDataTypeEnum.Lookup && details.LookupParentID != 0)
					{
						Field lookupParent = FieldLogic.GetValidField(details.LookupParentID);
						if (lookupParent.DataType != types.FieldDataTypeEnum.Lookup)
							throw new logs.LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldNotLookup, details.LookupParentID), logs.ServerErrorCodes.InvalidFieldType); //FieldLogic.CreateField - linked field in not a lookup: {0}
					}
					validateFieldProperties(details.DataType, properties);

					// A zero ID from Createfield makes the method return null without raising the
					// After or inserted events.
					long fieldID = db.FieldCommands.Createfield(sessionInfo.AccountID, details, properties);
					if (fieldID != 0)
					{
						Field field = FieldCache.GetField(fieldID);
						if (OnAfterCreateField != null)
						{
							OnAfterCreateField(this, new AfterCreateFieldEventArgs(field));
						}
                        RaiseEntityInserted(field);
						return field;
					}
				}
				catch (logs.LogicException)
				{
					throw;
				}
				catch (Exception ex)
				{
					logs.Log.GetLog().Error("CreateField failed\n\tdetails: " + localDetails.ToString(), ex);
					throw;
				}

				return null;
			}
		}

        /// <summary>
        /// Updates field details.
		/// Additional validation:
		/// The InheritsFrom field cannot be set to a template, it can only be cleared.
		/// When a field is made non-private the InheritsFrom property is set to 0.
		/// The owner of a field that inherits from a template cannot be changed,
		/// a field has the same owner as its InheritsFrom template.
        /// </summary>
        public Field SetFieldDetails(long fieldID, types.FieldDetails details)
        {
			// Only members flagged in DetailsMask are checked and written.
			types.CommonSessionInfo sessionInfo = types.CommonSessionInfo.GetThreadSession();
			using(logs.Log.GetLog().AddWrapperText(sessionInfo.ToString()))
			{
				types.FieldDetails localDetails = details;
				try
				{
					if (OnBeforeSetFieldDetails != null)
					{
						BeforeSetFieldDetailsEventArgs args = new BeforeSetFieldDetailsEventArgs(fieldID, details);
						OnBeforeSetFieldDetails(this, args);
						if (args.Cancel)
						{
							throw new logs.LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorCancelByLogic, args.Message), logs.ServerErrorCodes.CancelByLogic); //{0}
						}
					}

					Field field = GetValidField(fieldID);
					Principal account = PrincipalCache.GetPrincipal(sessionInfo.AccountID);
					// Administer is checked before details.Validate, so a caller without the right
					// gets a rights error even for invalid details.
					ValidateAccountCanUpdate(account, field);
					
					details.Validate();

					// An empty collection is passed on when Properties is not in the mask or is
					// null.
					types.SettingsCollection properties = new types.SettingsCollection();
					if ((details.DetailsMask & types.FieldDetailsValidFields.Properties) != 0)
					{
						try
						{
							if (details.Properties != null)
								properties = new types.SettingsCollection(details.Properties);
						}
						catch (Exception ex)
						{
                            if (ex.Message.IndexOf("Failed to parse XML") != -1)
                                throw new logs.LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorInvalidXml, logs.ServerErrorCodes.InvalidXml);
                            else
							    logs.Log.GetLog().Error("SetFieldDetails failed\n\tdetails: " + details.ToString(), ex);
							throw;
						}
					}

					// Through the mask, InheritsFrom can only be set to 0.
					if ((details.DetailsMask & types.FieldDetailsValidFields.InheritsFrom) != 0)
					{
						if (details.InheritsFrom != 0)
						{
							throw new logs.LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldCannotChangeInheritsFrom, logs.ServerErrorCodes.InvalidFieldChange); //"Cannot change a field's InheritFrom property."
						}
					}

					if ((details.DetailsMask & types.FieldDetailsValidFields.IsPrivate) != 0)
					{
						if (details.IsPrivate)
						{
							throw new logs.LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldCannotBecomePrivate, logs.ServerErrorCodes.InvalidFieldChange); //"Cannot change a field to private if it inherits from a template."
						}
						// If the current field inherits from a template and the IsPrivate property is
						// beeing updated we also set the InheritFrom field to null/0.
						// We do not throw an exception to make it easy for the client.
						if (field.InheritsFrom != 0 && (details.DetailsMask & types.FieldDetailsValidFields.InheritsFrom) == 0)
						{
							details.InheritsFrom = 0;
							details.DetailsMask |= types.FieldDetailsValidFields.InheritsFrom;
						}
					}

					// The owner of an inheriting field may change only when this same call clears
					// InheritsFrom, either directly or through the IsPrivate step above.
					if ((details.DetailsMask & types.FieldDetailsValidFields.OwnerID) != 0)
					{
						if (field.InheritsFrom != 0 && (details.DetailsMask & types.FieldDetailsValidFields.InheritsFrom) == 0)
						{
							throw new logs.LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldChangeOwnerInherits, logs.ServerErrorCodes.InvalidFieldChange); //"Cannot change a field's owner if it has InheritsFrom property set to a template."
						}
						Principal newOwner = PrincipalLogic.GetValidPrincipal(details.OwnerID);
						validateAccountRightOnOwner(newOwner, account);
						
					}

					if ((details.DetailsMask & types.FieldDetailsValidFields.Properties) != 0)
					{
						// Properties are checked against the field's stored DataType.
						validateFieldProperties(field.DataType, properties);
					}

					db.FieldCommands.setFieldDetails(fieldID, details, properties);

					// The field is fetched again after the write, because the object read earlier
					// predates the update.
					field = FieldCache.GetField(fieldID, true);
					if (OnAfterSetFieldDetails != null)
					{
						OnAfterSetFieldDetails(this, new AfterSetFieldDetailsEventArgs(field));
					}
                    RaiseEntityUpdated(field);
					return field;
				}
				catch (logs.LogicException)
				{
					throw;
				}
				catch (Exception ex)
				{
					logs.Log.GetLog().Error("SetFieldDetails failed\n\tdetails: " + localDetails.ToString(), ex);
					throw;
				}
			}
        }

        /// <summary>
        /// Sets the access right for a field identified by fieldID, for a list of principals.
        /// "principalIDs" and "accessRights" must have the same lengths. 
        /// </summary>
        /// <param name="fieldID">the field ID</param>
        /// <param name="principalIDs">the list of Principal IDs</param>
        /// <param name="accessRights">the list of rights</param>
        public Field SetAccessRightMulti(long fieldID, long[] principalIDs, types.FieldAccessRightsEnum[] accessRights)
        {
			types.CommonSessionInfo sessionInfo = types.CommonSessionInfo.GetThreadSession();
			using(logs.Log.GetLog().AddWrapperText(sessionInfo.ToString()))
			{
				try
				{
					if (OnBeforeSetFieldAccessRightMulti != null)
					{
						BeforeSetFieldAccessRightMultiEventArgs args = new BeforeSetFieldAccessRightMultiEventArgs(fieldID, principalIDs, accessRights);
						OnBeforeSetFieldAccessRightMulti(this, args);
						if (args.Cancel)
						{
							throw new logs.LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorCancelByLogic, args.Message), logs.ServerErrorCodes.CancelByLogic); //{0}
						}
					}

#region sanity checks
					// These two checks throw a plain Exception, which the general catch logs, and
					// not a LogicException.
					if (principalIDs == null || principalIDs.Length == 0)
					{
						throw new Exception(SelraNia.Shared.Resources.Messages.Errors.ErrorNoPrincipal); //No principal specified.
					}

					if (accessRights == null || principalIDs.Length != accessRights.Length)
					{
						throw new Exception(SelraNia.Shared.Resources.Messages.Errors.ErrorPrincipalListDifferentFromAccessRights); //Principal list must have the same length as the access rights list.
					}

					Field field = GetValidField(fieldID);
					Principal account = PrincipalLogic.GetValidPrincipal(sessionInfo.AccountID);

					ValidateAccountCanUpdate(account, field);
					// A field that inherits from a template cannot be given rights of its own.
					if (field.InheritsFrom != 0)
					{
						throw new logs.LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldCannotSetInheritAccessRights, logs.ServerErrorCodes.ObjectServerLogic); //"Cannot set InheritAccessRights property for a field with non-zero InheritFrom."
					}
#endregion

					for (int i = 0; i < principalIDs.Length; i++) 
					{
						long principalID = principalIDs[i];
						// The caller, the owner and the creator are never valid targets.
						if (principalID == sessionInfo.AccountID)
						{
							throw new logs.LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldSelfAccessRight, logs.ServerErrorCodes.InvalidAccessRightChange); //You can't change the account's own rights.
						}
                        if (principalID == field.OwnerID || principalID == field.CreatedBy)
							throw new logs.LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldOwnerOrCreatorAccessRight, logs.ServerErrorCodes.InvalidAccessRightChange); //You can't change the owner or creator's rights.

						// None removes a right, and removing needs Delete on the field as well as
						// Administer.
						if (accessRights[i] == types.FieldAccessRightsEnum.None)
						{
							if (!field.HasRight(account, types.FieldAccessRightsEnum.Delete))
							{
								throw new logs.LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldNoRightForRemove, principalID), logs.ServerErrorCodes.InsufficientRights); //Account has no right to remove access rights for account {0}.
							}
						}
						// The All group may only be given None or View.
						if (principalID == Group.AllGroupID && accessRights[i] != types.FieldAccessRightsEnum.None && accessRights[i] != types.FieldAccessRightsEnum.View)
						{
							throw new logs.LogicException(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldSystemAllAccessRight, logs.ServerErrorCodes.UndefinedTableValue); //"The right for the system 'All' group can have only None or View rights"
						}
					}

					db.FieldCommands.setFieldAccessRightMulti(fieldID, principalIDs, accessRights);

					field = FieldCache.GetField(fieldID, true);
					if (OnAfterSetFieldAccessRightMulti != null)
					{
						OnAfterSetFieldAccessRightMulti(this, new AfterSetFieldAccessRightMultiEventArgs(field));
					}

					// fieldID becomes the details, and the joined lists become the data, for
					// example "Principals IDs: 5,7, Matching rights: View,None".
					FeatureLogic.Instance.LogFeatureUsage(logs.FeatureCode.SetFieldAccessRightMulti, fieldID, string.Format("Principals IDs: {0}, Matching rights: {1}", string.Join(",", principalIDs.Select(i=>i.ToString()).ToArray()), string.Join(",", accessRights.Select(i=>i.ToString()).ToArray())));
					RaiseEntityUpdated(field);
					return field;
				}
				catch (logs.LogicException)
				{
					throw;
				}
				catch (Exception ex)
				{
					logs.Log.GetLog().Error("SetFieldDetails failed\n\tprincipalIDs: " + principalIDs + "\n\taccessRights: " + accessRights, ex);
					throw;
				}
			}
        }

        /// <summary>
        /// Removes the access right for a field identified by fieldID, for a list of principals.
        /// </summary>
        /// <param name="fieldID">the field ID</param>
        /// <param name="principalIDs">the list of Principal IDs</param>
        public Field RemoveAccessRightMulti(long fieldID, long[] principalIDs)
        {
            // A null principalIDs throws here. An empty array reaches SetAccessRightMulti and is
            // rejected there as no principal.
            types.FieldAccessRightsEnum[] rights = new SelraNia.Common.Types.FieldAccessRightsEnum[principalIDs.Length];
            for (int i = 0; i < rights.Length; i++)
            {
                rights[i] = types.FieldAccessRightsEnum.None;
            }
            return SetAccessRightMulti(fieldID, principalIDs, rights);
        }

        /// <summary>
        /// An unknown ID returns null, while a field the account has no right on throws. Both kinds
        /// of exception are logged before being rethrown.
        /// </summary>
        public Field GetField(long fieldID)
        {
			types.CommonSessionInfo sessionInfo = types.CommonSessionInfo.GetThreadSession();
			using(logs.Log.GetLog().AddWrapperText(sessionInfo.ToString()))
			{
				try
				{
					Field field = FieldCache.GetField(fieldID, true);
					if (field != null)
					{
						if (!field.HasAnyRight)
						{
							throw new logs.LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldNoAccountRight, field.EntityID), logs.ServerErrorCodes.InsufficientRights); //Account has no right for field {0}
						}
						return field;
					}
					else
					{
						return null;
					}
				}
				catch (Exception ex)
				{
					logs.Log.GetLog().Error("GetField failed\n\tfieldID: " + fieldID, ex);
					throw;
				}
			}
        }

        /// <summary>
        /// Gets a list of fields by their IDs
        /// </summary>
        public List<Field> GetFieldsByIDs(long[] fieldIDs)
        {
			types.CommonSessionInfo sessionInfo = types.CommonSessionInfo.GetThreadSession();
			using(logs.Log.GetLog().AddWrapperText(sessionInfo.ToString()))
			{
				try
				{
					List<Field> fields = FieldCache.GetFields(fieldIDs);
					if (fields != null)
					{
                        foreach (Field field in fields)
                        {
						    if (!field.HasAnyRight)
						    {
							    throw new logs.LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldNoAccountRight, field.EntityID), logs.ServerErrorCodes.InsufficientRights); //Account has no right for field {0}
						    }
                        }
						return fields;
					}
					else
					{
						return null;
					}
				}
				catch (Exception ex)
				{
					logs.Log.GetLog().Error("GetFieldsByIDs failed\n\tfieldIDs: " + SelraNia.Common.Utilities.UtilitiesFormat.ArrayToString(fieldIDs), ex);
					throw;
				}
			}
        }

        /// <summary>
        /// Gets a list of fields
        /// </summary>
        public List<Field> GetFields(SelraNia.Common.DataSets.EntityIDDataSet idDS)
        {
			types.CommonSessionInfo sessionInfo = types.CommonSessionInfo.GetThreadSession();
			using(logs.Log.GetLog().AddWrapperText(sessionInfo.ToString()))
			{
				try
				{
					List<Field> fields = FieldCache.GetFields(idDS);
					if (fields != null)
					{
                        foreach (Field field in fields)
                        {
						    // Unlike GetFieldsByIDs, only private fields need a right here. Public
						    // fields are returned even when the account has no right on them.
						    if (!field.HasAnyRight && field.IsPrivate)
						    {
							    throw new logs.LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldNoAccountRight, field.EntityID), logs.ServerErrorCodes.InsufficientRights); //Account has no right for field {0}
						    }
                        }
						return fields;
					}
					else
					{
						return null;
					}
				}
				catch (Exception ex)
				{
					logs.Log.GetLog().Error("GetFields failed\n\tidDS: " + idDS.ToString(), ex);
					throw;
				}
			}
        }


		public SelraNia.Common.DataSets.EntityIDDataSet GetLookupFieldsByLookupParent(long lookupParentID)
		{
			types.CommonSessionInfo sessionInfo = types.CommonSessionInfo.GetThreadSession();
			using(logs.Log.GetLog().AddWrapperText(sessionInfo.ToString()))
			{
				try
				{
					// A lookupParentID of 0 skips the type check and is passed to
					// GetByLookupParent as is.
					if (lookupParentID != 0)
					{
						Field lookupParent = GetValidField(lookupParentID);
						if (lookupParent.DataType != SelraNia.Common.Types.FieldDataTypeEnum.Lookup)
						{
							throw new logs.LogicException(string.Format(SelraNia.Shared.Resources.Messages.Errors.ErrorFieldNotLookup, lookupParentID), logs.ServerErrorCodes.InvalidFieldType); //FieldLogic.GetLookupFieldsByLookupParent - Specified lookupParentID does not specify valid field of type Lookup. ID: {0}
						}
					}

					return db.FieldCommands.GetByLookupParent(lookupParentID);
				}
				catch (Exception ex)
				{
					logs.Log.GetLog().Error("GetLookupFieldsByLookupParent failed\n\tlookupParentID: " + lookupParentID, ex);
					throw;
				}
			}
		}


		/// <summary>
		/// Get the Public Fields.
		/// </summary>
		/// <returns>IdDataSet.</returns>
		public SelraNia.Common.DataSets.EntityIDDataSet GetPublicFields()
		{
            return db.FieldCommands.GetPublicFields();
		}

		/// <summary>
		/// A Lookup field is first limited to a single default and then handled like MultiLookup.
		/// Any other type is rejected. The lengths of the two arrays are not compared here.
		/// </summary>
		public void SetFieldDefaultLookups(long fieldID, long[] lookupIDs, bool[] isDefault)
		{
			Field field = GetValidField(fieldID);
			types.CommonSessionInfo sessionInfo = types.CommonSessionInfo.GetThreadSession();
			ValidateAccountCanUpdate(PrincipalCache.GetPrincipal(sessionInfo.AccountID), field);
			switch (field.DataType)
			{
				case SelraNia.Common.Types.FieldDataTypeEnum.Lookup:
					validateSingleLookupDefaults(field, lookupIDs, isDefault);
					goto case SelraNia.Common.Types.FieldDataTypeEnum.MultiLookup;
				case SelraNia.Common.Types.FieldDataTypeEnum.MultiLookup:
					db.LookupValueCommands.SetDefaults(lookupIDs, isDefault);
					LookupValueCache.GetLookupValues(lookupIDs, true);	// the "true" causes the reloading of the Lookups.
					break;
				default:
					throw new logs.LogicException("SetFieldDefaultLookups should only be called with a field of type lookup or multilookup", logs.ServerErrorCodes.UndefinedTableValue);
			}
		}

		#endregion

		#region priv
		#region validations

		/// <summary>
		/// Checks if one account has right to change another account's details
		/// </summary>
		private void validateAccountRightOnOwner(Principal owner, Principal account)
		{
			// Passes when the account is the owner itself, or when it has Admin or View on the
			// owner.
			if ((owner.EntityID != account.EntityID) && 
				(!owner.HasRight(account, types.UserAccessRightsEnum.Admin)) && 
				(!owner.HasRight(account, types.UserAccessRightsEnum.View)))
			{
				throw new logs.LogicException(string.Format(resMes.Errors.ErrorFieldOwnerRight, owner.PrincipalName), logs.ServerErrorCodes.InsufficientRights); //You have no right to see the contents of {0}.
			}
		}

		/// <summary>
		/// Check if the calling account has rights for the field
		/// </summary>
		/// 
		/// <param name="account">
		/// Principal object of the calling account.
		/// </param>
		/// <param name="field">
		/// The validated field object.
		/// </param>
		/// 
		/// <exception cref="SelraNia.Common.Logging.LogicException">
		/// When the calling account doesn't have rights for field.
		/// </exception>
		protected internal static void ValidateAccountCanUpdate(Principal account, Field field)
		{
			if (!field.HasRight(account, types.FieldAccessRightsEnum.Administer))
			{
				throw new logs.LogicException(resMes.Errors.ErrorFieldNotAdministratorForChange, logs.ServerErrorCodes.InsufficientRights);//Account is not a field administrator for change field details.
			}
		}

		/// <summary>
		/// Gets a Field from id
		/// </summary>
		/// <param name="fieldID">ID for the field</param>
		/// <exception cref="SelraNia.Common.Logging.LogicException">
		/// When the id specified is not a valid field id
		/// </exception>
		protected internal static Field GetValidField(long fieldID)
		{
			Field field = FieldCache.GetField(fieldID, true);
			if (field == null)
			{
				throw new logs.LogicException(string.Format(resMes.Errors.ErrorIdNotFolder, fieldID), logs.ServerErrorCodes.ObjectNotFound); // The specified ID is not a folder/field/template: {0}.
			}
			return field;
		}


		/// <summary>
		/// A type without a case passes unchecked, and so do Lookup and MultiLookup, whose
		/// validators are empty. YesNo uses the text rules.
		/// </summary>
		private void validateFieldProperties(types.FieldDataTypeEnum type, types.SettingsCollection properties)
		{
			switch (type)
			{
				case SelraNia.Common.Types.FieldDataTypeEnum.Bool:
					validateBoolFieldProperties(properties);
					break;
				case SelraNia.Common.Types.FieldDataTypeEnum.Date:
					validateDateFieldProperties(properties);
					break;
				case SelraNia.Common.Types.FieldDataTypeEnum.Numeric:
					validateNumericFieldProperties(properties);
					break;
				case SelraNia.Common.Types.FieldDataTypeEnum.Lookup:
					validateLookupFieldProperties(properties);
					break;
				case SelraNia.Common.Types.FieldDataTypeEnum.MultiLookup:
					validateMultiLookupFieldProperties(properties);
					break;
				case SelraNia.Common.Types.FieldDataTypeEnum.YesNo:
				case SelraNia.Common.Types.FieldDataTypeEnum.Text:
					validateTextFieldProperties(properties);
					break;
			}
		}

		private void validateBoolFieldProperties(types.SettingsCollection properties)
		{
			// A missing section, or a default that is empty or only whitespace, skips the check.
			types.SettingsSection boolSettings = properties["AB_Bool"];
			if (boolSettings != null)
			{
				string defaultStr = boolSettings["AB_Bool_DefaultValue"];
				if (defaultStr != null && defaultStr.Trim().Length > 0) 
				{
					utils.Validation.ValidateBoolFieldDefaultValue(defaultStr);
				}
			}
		}


		private void validateDateFieldProperties(types.SettingsCollection properties)
		{
			types.SettingsSection dateSettings = properties["AB_Date"];
			if (dateSettings != null)
			{
				string defaultDateStr = dateSettings["AB_Date_DefaultValue"];
				if (defaultDateStr != null && defaultDateStr.Trim().Length > 0)
				{
					utils.Validation.ValidateDateFieldDefaultValue(defaultDateStr);
				}
			}
		}


		private void validateNumericFieldProperties(types.SettingsCollection properties)
		{
			types.SettingsSection numSettings = properties["AB_Numeric"];
			if (numSettings != null)
			{
				bool hasDefault = false;
				bool hasMinValue = false;
				decimal defaultValue = 0;
				decimal minValue = 0;
				decimal maxValue = 0;

				#region Default Value
				// An empty default means no default. Whitespace still goes to decimal.Parse, which
				// rejects it with the format error.
				if (numSettings["AB_Numeric_DefaultValue"] != null)
				{
					try
					{
						string defaulStr = numSettings["AB_Numeric_DefaultValue"];
						if (defaulStr == string.Empty)
							hasDefault = false;
						else
						{
							defaultValue = decimal.Parse(defaulStr);
							hasDefault = true;
						}
					}
					catch (FormatException)
					{
						throw new logs.LogicException(resMes.Errors.ErrorFieldNumericDefault, logs.ServerErrorCodes.ObjectServerLogic); //Error in data format for Default Value.
					}
				}
				#endregion

				#region Min Value
				// The default is parsed first so that the min and max checks can compare against
				// it. decimal.Parse follows the current culture, and a value too large for decimal
				// throws OverflowException, which is not turned into a LogicException here.
				if (numSettings["AB_Numeric_MinValue"] != null)
				{
					try
					{
						minValue = decimal.Parse(numSettings["AB_Numeric_MinValue"]);
						hasMinValue = true;
					}
					catch (FormatException)
					{
						throw new logs.LogicException(resMes.Errors.ErrorFieldNumericMin, logs.ServerErrorCodes.ObjectServerLogic); //Error in data format for Min Value.
					}
					if (hasDefault && defaultValue < minValue)
					{
						throw new logs.LogicException(resMes.Errors.ErrorFieldNumericDefaultRangeMin, logs.ServerErrorCodes.UndefinedTableValue); //Conflict between default value and value range minimum.
					}
				}
				#endregion
				#region Max Value
				if (numSettings["AB_Numeric_MaxValue"] != null)
				{
					try
					{
						maxValue = decimal.Parse(numSettings["AB_Numeric_MaxValue"]);
					}
					catch (FormatException)
					{
						throw new logs.LogicException(resMes.Errors.ErrorFieldNumericMax, logs.ServerErrorCodes.ObjectServerLogic); //Error in data format for Max Value.
					}
					if (hasDefault && defaultValue > maxValue)
					{
						throw new logs.LogicException(resMes.Errors.ErrorFieldNumericDefaultRangeMax, logs.ServerErrorCodes.UndefinedTableValue); //Conflict between default value and value range maximum.
					}
					// Min must be strictly below max: a min of 5 with a max of 5 is rejected.
					if (hasMinValue && minValue >= maxValue)
					{
						throw new logs.LogicException(resMes.Errors.ErrorFieldNumericDefaultRangeMax, logs.ServerErrorCodes.UndefinedTableValue); //Conflict between default value and value range maximum.
					}
				}
				#endregion

				#region Decimal Digits
				if (numSettings["AB_Numeric_DecimalDigits"] != null)
				{
					try
					{
						// Only whether the digit count parses as an Int32 is checked, not its
						// range.
						Int32.Parse(numSettings["AB_Numeric_DecimalDigits"]);
					}
					catch (FormatException)
					{
						throw new logs.LogicException(resMes.Errors.ErrorFieldNumericDecimalDigits, logs.ServerErrorCodes.ObjectServerLogic); //Error in data format for Decimal Digits Value.
					}
				}
				#endregion

				#region Format
				if (numSettings["AB_Numeric_Format"] != null)
				{
					try
					{
						// The format is checked by formatting a sample negative value that has a
						// fraction. A format string .NET cannot apply throws FormatException.
						double validate = -12345.89;
						validate.ToString(numSettings["AB_Numeric_Format"]);
					}
					catch (FormatException)
					{
						throw new logs.LogicException(resMes.Errors.ErrorFieldNumericFormat, logs.ServerErrorCodes.ObjectServerLogic); //Error in data format for Format.
					}
				}
				#endregion
			}
		}


		private void validateLookupFieldProperties(types.SettingsCollection properties)
		{
		}


		private void validateMultiLookupFieldProperties(types.SettingsCollection properties)
		{
		}


		private void validateTextFieldProperties(types.SettingsCollection properties)
		{
			types.SettingsSection textSettings = properties["AB_Text"];
			// Nothing here runs without AB_Text_MaxLength, so a default's length is then never
			// checked.
			if (textSettings != null && textSettings["AB_Text_MaxLength"] != null)
			{
				if (textSettings["AB_Text_MaxLength"] != null)
				{
					try
					{
						Int32.Parse(textSettings["AB_Text_MaxLength"]);
					}
					catch (FormatException)
					{
						throw new logs.LogicException(resMes.Errors.ErrorFieldMaxLengthType, logs.ServerErrorCodes.ObjectServerLogic); //Error in data type for Max Length.
					}
				}
				// 2048 is the highest length accepted: 2048 passes and 2049 is rejected.
				if (textSettings.AsInt("AB_Text_MaxLength") > 2048)
				{
					throw new logs.LogicException(resMes.Errors.ErrorFieldMaxLengthTooLong, logs.ServerErrorCodes.UndefinedTableValue); //Max length value must be lower or equal to the database field.
				}
				if (textSettings["AB_Text_DefaultValue"] != null && 
					textSettings.AsString("AB_Text_DefaultValue").Length > textSettings.AsInt("AB_Text_MaxLength"))
				{
					throw new logs.LogicException(resMes.Errors.ErrorFieldDefaultExceedLength, logs.ServerErrorCodes.UndefinedTableValue); //Default value exceeds maximum length.
				}
			}
		}

		/// <summary>
		/// Makes sure if the field is a single select lookup, that there is only one
		/// lookup with default set.
		/// </summary>
		private void validateSingleLookupDefaults(Field field, long[] lookupIDs, bool[] isDefault)
		{
			// More than one true in isDefault is rejected: {true,false,true} fails and
			// {false,true} passes. The check runs only when more than one lookup ID is given.
			bool canBeSaved = true;
			bool defFound = false;
			if (lookupIDs.Length > 1)
			{
				for (int i = 0; i < isDefault.Length && canBeSaved; i++)
				{
					if (isDefault[i])
					{
						if (defFound)
							canBeSaved = false;
						else
							defFound = true;
					}
				}
			}
			if (!canBeSaved)
				throw new logs.LogicException(string.Format("A lookup field which allows only single selection can have only one default set. Field: {0} ({1})", field.Name, field.EntityID), logs.ServerErrorCodes.UndefinedTableValue);
		}
		#endregion
		#endregion
	}
}
