/*
 * Imports and exports admin-console spreadsheets for external users, the manager–employee
 * hierarchy, delegates, vacations and object permissions, plus an export-only template of lookup
 * values. The constructor maps each ImportUserTypeEnum value to an import handler and an export
 * handler, and Import and Export dispatch through those maps. Each import reads an uploaded xls or
 * xlsx with Syncfusion XlsIO from row 2 onward, checks the rows, writes the accepted ones to the
 * database, and stores rejected rows in a public dictionary under a new GUID, which it returns.
 * Export with that GUID renders those rejected rows with errors highlighted in red, while an empty
 * GUID exports the current database data. The error dictionaries are instance fields, so the
 * export of rejected rows only finds them on the same ImportLogic instance that ran the import.
 */
using SelraNia.Common.Entities;
using SelraNia.Common.Entities.Objects;
using SelraNia.Common.Logging;
using SelraNia.Common.Types;
using SelraNia.Server.Common.Resources;
using static SelraNia.Server.Common.StaticFields.StaticFields;
using SelraNia.Server.Data.Dashboard;
using SelraNia.Server.Data.Dashboard.BusinessLogic;
using SelraNia.Server.Logic;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Admin;
using SelraNia.Shared.Web.Common.Entities.Enums;
using SelraNia.Shared.Web.Common.Entities.TopSql;
using SelraNia.Shared.Web.Common.Entities.Views;
using NPoco;
using Syncfusion.XlsIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using User = SelraNia.Shared.Web.Common.Entities.Admin.User;


namespace SelraNia.Server.AdminConsole
{
	/// <summary>
	/// Stateful import/export service. Each instance owns its handler maps and the rejected-row
	/// dictionaries, so the caller must keep the instance alive between Import and the follow-up
	/// Export that downloads the errors.
	/// </summary>
	public class ImportLogic : BaseModal
	{
		#region Privates
		/// <summary>
		/// Signature shared by every import handler: it reads the posted file, applies it to the
		/// given sub-domain (replacing existing data when overwrite is true), and returns the GUID
		/// of stored rejected rows, or an empty string when nothing was rejected.
		/// </summary>
		private delegate string ImportFromFile(HttpPostedFile file, bool overwrite, long subDomainID);

		/// <summary>
		/// Import dispatch table, filled in the constructor; a type with no entry makes Import
		/// return a "no handler" message instead of throwing.
		/// </summary>
		private Dictionary<ImportUserTypeEnum, ImportFromFile> importTypeHandlers;

		/// <summary>
		/// Signature shared by every export handler: with a non-empty GUID it renders stored
		/// rejected rows, otherwise live data for the sub-domain, and it reports the download name
		/// through filename.
		/// </summary>
		private delegate MemoryStream ExportUsers(string guid, long subDomainID, out string filename);

		/// <summary>
		/// Export dispatch table; unlike the import table it also holds LookupValues, which
		/// therefore can be exported but not imported.
		/// </summary>
		private Dictionary<ImportUserTypeEnum, ExportUsers> exportTypeHandlers;

		/// <summary>
		/// Rejected external-user rows keyed by the GUID returned from ImportExternalUsers;
		/// ExportExternalUsers reads them back. Entries are added but never removed by this class.
		/// </summary>
		public Dictionary<string, List<ExternalUser>> ExternalUsersErrorsDic = new Dictionary<string, List<ExternalUser>>();
		/// <summary>
		/// Rejected permission rows keyed first by GUID and then by worksheet type, because one
		/// permission workbook holds five sheets and all of their rejects share a single GUID.
		/// </summary>
		public Dictionary<string, Dictionary<TypePermission, List<ExternalPermission>>> ExternalPermissionErrorsDic = new Dictionary<string, Dictionary<TypePermission, List<ExternalPermission>>>();
		/// <summary>
		/// Rejected or unresolved hierarchy rows keyed by the GUID from ImportHierarchyList; rows
		/// with EmployeeID or ManagerID of -1 are drawn in red on export.
		/// </summary>
		public Dictionary<string, List<ManagerEmployee>> HierarchyErrorsDic = new Dictionary<string, List<ManagerEmployee>>();
		/// <summary>
		/// Rejected or unresolved delegate rows keyed by the GUID from ImportDelegatesList; rows
		/// with PrincipalID or DelegatePrincipalID of -1 are drawn in red on export.
		/// </summary>
		public Dictionary<string, List<AdminModal.Delegate>> DelegatesErrorsDic = new Dictionary<string, List<AdminModal.Delegate>>();
		/// <summary>
		/// Vacation rows whose Error text is non-empty, keyed by the GUID from ImportVacations.
		/// </summary>
		public Dictionary<string, List<VacationsImport>> VacationsErrorsDic = new Dictionary<string, List<VacationsImport>>();
		#endregion

		#region Public
		/// <summary>
		/// Builds both dispatch tables. The fields have no initializer, so on a new instance both
		/// null checks always pass and the tables are created exactly once per instance.
		/// </summary>
		public ImportLogic()
		{
			if (importTypeHandlers == null)
			{
				importTypeHandlers = new Dictionary<ImportUserTypeEnum, ImportFromFile>()
												{
    													{ ImportUserTypeEnum.ExternalUsers, ImportExternalUsers },
														{ ImportUserTypeEnum.ManagerEmployee, ImportHierarchy },
														{ ImportUserTypeEnum.Delegation, ImportDelegates },
														{ ImportUserTypeEnum.Vacations, ImportVacations },
														{ ImportUserTypeEnum.Permissions, ImportPermission }
												};
			}

			if (exportTypeHandlers == null)
			{
				exportTypeHandlers = new Dictionary<ImportUserTypeEnum, ExportUsers>()
												{
    													{ ImportUserTypeEnum.ExternalUsers, ExportExternalUsers },
														{ ImportUserTypeEnum.ManagerEmployee, ExportHierarchy },
														{ ImportUserTypeEnum.Delegation, ExportDelegates },
														{ ImportUserTypeEnum.Vacations, ExportVacations },
														{ ImportUserTypeEnum.Permissions, ExportPermissions },
														{ ImportUserTypeEnum.LookupValues, ExportLookupValues }
												};
			}
		}

		/// <summary>
		/// Runs the handler for importType and returns an empty string on success or a user-facing
		/// error message. The guid out value is the handler's result, and it stays empty when the
		/// handler threw before returning. Feature usage is logged only after a handler returns
		/// without throwing.
		/// </summary>
		public string Import(ImportUserTypeEnum importType, HttpPostedFile file, bool overwrite, long subDomainID, out string guid)
		{
			Log.ServerLog.Debug(string.Format("Entering Import, file name: {0}, importType {1}", file.FileName, importType.ToString()));
			string result = "";
			guid = "";
			// LookupValues and any other type without an import handler fall to the else branch
			// and get a plain message rather than an exception.
			if (importTypeHandlers.ContainsKey(importType))
			{
				try
				{
					guid = importTypeHandlers[importType].Invoke(file, overwrite, subDomainID);
					FeatureLogic.Instance.LogFeatureUsage(FeatureCode.Import, importType.ToString());
				}
				catch (System.Data.SqlClient.SqlException e)
				{
					Error error = new SelraNia.Shared.Web.Common.Entities.Error()
					{
						FullException = "",
						ErrorMsg = Strings.GeneralError
					};
					SelraNia.Common.Logging.Log.ServerLog.Error(e);
					// A fresh GetDB(false) handle is read here only to log LastSQL, LastArgs and
					// LastCommand alongside the exception.
					var db = GetDB(false);
					SelraNia.Common.Logging.Log.ServerLog.Error("LastSQL: " + db.LastSQL + "\r\nLastArgs" + db.LastArgs + "\r\nLastCommand" + db.LastCommand);
					result = error.ErrorMsg;
				}
				catch (SelraNia.Common.Logging.LogicException e)
				{
					Error error = new SelraNia.Shared.Web.Common.Entities.Error()
					{
						FullException = e.ToString(),
						ErrorMsg = e.Message
					};
					SelraNia.Common.Logging.Log.ServerLog.Error(e);
					result = error.ErrorMsg;
				}
				catch (Exception e)
				{
					Error error = new SelraNia.Shared.Web.Common.Entities.Error()
					{
						FullException = "",
						ErrorMsg = Strings.GeneralError
					};
					SelraNia.Common.Logging.Log.ServerLog.Error(e);
					result = error.ErrorMsg;
				}
			}
			else
			{
				result = "No handler method for importType " + importType.ToString();
				Log.ServerLog.Debug(result);
			}
			Log.ServerLog.Debug("Exiting Import" + (result != "" ? " with error: " + result : ""));
			return result;
		}

		/// <summary>
		/// Returns the handler's stream, or null with an empty filename when importType has no
		/// export handler. There is no try/catch here, so handler exceptions reach the caller, and
		/// feature usage is logged only after a successful export.
		/// </summary>
		public MemoryStream Export(ImportUserTypeEnum importType, string guid, long subDomainID, out string filename)
		{
			Log.ServerLog.Debug(String.Format("Entering Export, guid: {0}, importType {1}", guid, importType.ToString()));
			filename = "";
			MemoryStream result = null;
			if (exportTypeHandlers.ContainsKey(importType))
			{
				result = exportTypeHandlers[importType].Invoke(guid, subDomainID, out filename);
				FeatureLogic.Instance.LogFeatureUsage(FeatureCode.Export, importType.ToString());
			}
			else
			{
				Log.ServerLog.Debug("No handler method for importType " + importType.ToString() + " returnning null");
			}
			return result;
		}

		/// <summary>
		/// Throws when the file's extension is not in allowedExtensions. The comparison ignores
		/// case and the leading dot: "report.XLSX" yields "XLSX", which matches "xlsx". A name with
		/// no extension yields an empty string, which is rejected unless the list contains one.
		/// </summary>
		public static void ValidateFileExtension(HttpPostedFile file, List<string> allowedExtensions)
		{
			Log.ServerLog.Debug(string.Format("Entering ValidateFileExtension, file name: {0}, allowedExtensions {1}", file.FileName, string.Join(",", allowedExtensions.ToArray())));
			// Path.GetExtension keeps the dot, and TrimStart removes it so the list can hold bare
			// extensions such as "xls".
			string extension = Path.GetExtension(file.FileName).TrimStart('.');
			if (!allowedExtensions.Any(allowedExtension => string.Equals(extension, allowedExtension, StringComparison.OrdinalIgnoreCase)))
			{
				throw new Exception(string.Format(Strings.ErrorWithFileType, extension, string.Join(",", allowedExtensions.ToArray())));
			}
			SelraNia.Common.Logging.Log.ServerLog.Debug("Exiting ValidateFileExtension");
		}

		#endregion
		
		#region Common
		/// <summary>
		/// Builds the header row for ExcelExport from each column's display name, in column order.
		/// Callers add it at index 0, which is why their red-row indexes are shifted by one.
		/// </summary>
		private List<string> GetHeaderItemRow(List<GridColumn> columns)
		{
			List<string> result = new List<string>();
			foreach (GridColumn column in columns)
			{
				result.Add(column.name);
			}
			return result;
		}

		#endregion

		#region
		/// <summary>
		/// Imports object access rights from a five-sheet workbook. For each sheet it parses every
		/// row, resolves the object ID and principal, enforces the creator and process-manager
		/// rules, builds one SQL batch of upserts and runs it, then files the rejected rows under a
		/// shared GUID.
		/// </summary>
		private string ImportPermission(HttpPostedFile file, bool overwrite, long subDomainID)
		{

			Log.ServerLog.Debug("Entering ImportExternalUsers, file name: " + file.FileName + ", overwrite " + overwrite.ToString() + ", subDomainID: " + subDomainID);
			string guid = "";
			ValidateFileExtension(file, new List<string>() { "xls", "xlsx" });
			var externalUsers = GetExternalUsers(null, false);
			var excelEngine = new ExcelEngine();
			var application = excelEngine.Excel;
			// Workbooks.Open reads straight from the uploaded request stream; the workbook and
			// engine are released at the end of the method.
			var workbook = application.Workbooks.Open(file.InputStream);
			// Sheet descriptors: Location is the worksheet index, TableName and ID name the source
			// objects and their key column, TableUpdate is the rights table written to, and Where
			// filters the source IDs, so for GlobalField only non-private fields count as valid.
			var Tabs = new[]
			{
				new
				{
					Type = TypePermission.View,
					ID = "ViewID",
					TableName = "ABViews",
					Location = 0,
					TableUpdate = "ABViewRights",
					Where = ""
				},
				new
				{
					Type = TypePermission.Statistic,
					ID = "StatisticID",
					TableName = "ABStatistics",
					Location = 1,
					TableUpdate = "ABStatisticRights",
					Where = ""
				},
				new
				{
					Type = TypePermission.Solution,
					ID = "SolutionID",
					TableName = "ABSolutions",
					Location = 2,
					TableUpdate = "ABSolutionRights",
					Where = ""
				},
				new
				{
				   Type = TypePermission.GlobalField,
					ID = "FieldID",
					TableName = "ABFields",
					Location = 3,
					TableUpdate = "ABFieldRights",
					Where = "where T.IsPrivate = 0"
				},
				new
				{
					Type = TypePermission.Template,
					ID = "TemplateID",
					TableName = "ABTemplates",
					Location = 4,
					TableUpdate = "ABTemplateRights",
					Where = ""
				},
			};

            // Every principal above ID 1 with a role label: 'Group' when PrincipalType is 2,
            // otherwise the authorization item name, otherwise 'NotifyOnly'. The Template sheet
            // later parses this label as a UserRoleEnum.
            String sql = @"
select P.PrincipalID , P.PrincipalName ,
	CASE WHEN P.PrincipalType = 2 THEN 'Group' 
		 WHEN IT.Name IS NOT NULL THEN IT.Name 
		 ELSE 'NotifyOnly' 
    END [Role]
from ABPrincipals P
LEFT JOIN ABUsers (NOLOCK)U ON U.PrincipalID = P.PrincipalID
LEFT JOIN netsqlazman_AuthorizationsTable(NOLOCK) AT ON CAST(AT.objectSid AS BIGINT) = P.PrincipalID
LEFT JOIN netsqlazman_ItemsTable(NOLOCK) IT ON IT.ItemId = AT.ItemId
where P.PrincipalID > 1
order by p.PrincipalID";

			var dbSSAZ = GetDB(false);
			// ToDictionary needs each PrincipalID to appear once in the joined result; a repeated
			// ID would throw, and Import would report the general error.
			var principals = dbSSAZ.Fetch<PrincipalPermissionData>(sql).ToDictionary(k => k.PrincipalID, v => v);


			// key - type - view, key - text permissions, value - trans number view
			var permissionData = PermissionExcelExport.GetTableAccsessRight();
			// Sheets are processed in array order, and each one runs its own SQL batch, so if a
			// later sheet fails, the changes from earlier sheets are already in the database.
			for (int i = 0; i < Tabs.Length; i++)
			{
				var Tab = Tabs[i];
				var sheet = workbook.Worksheets[Tab.Location];
				// Loads every valid object ID for this sheet together with its CreatedBy value
				// (aliased Value), used both to validate the ID and to spot the creator.
				sql = string.Format("select T.{0} ID , T.CreatedBy Value from {1} T {2}", Tab.ID, Tab.TableName, Tab.Where);
				var list = dbSSAZ.Fetch<IDLong>(sql);
				var allIds = list.Select(d => d.ID);
				Log.ServerLog.Debug("Getting data from Excel");
				// sql is reused from here on as the per-sheet batch accumulator, so it must start
				// empty for each sheet.
				sql = "";

				var permissionList = new List<ExternalPermission>();
				Log.ServerLog.Debug("Begin Tab " + Tab.Type.ToString());
				// Row 1 is the header; data runs from row 2 to the last used row.
				for (int k = 2; k <= sheet.UsedRange.LastRow; k++)
				{
					bool IsPrincipalAvailable = false;
					long principalID = 0;
					Log.ServerLog.Debug("Creating external permission from row " + k.ToString());
					var externalpermission = GetExternalPermisionRow(sheet, k, permissionData[Tab.Type]);
					// Rows where nothing was parsed (no ID, no principal, a negative permission
					// and no parse error) are skipped without being reported; any other row is
					// either applied or returned as an error.
					if (externalpermission.ID > 0 || externalpermission.PrincipalID > 0 || !string.IsNullOrEmpty(externalpermission.PrincipalName) || externalpermission.Permission >= 0 || !string.IsNullOrEmpty(externalpermission.Error))
					{
						Log.ServerLog.Debug("check if Principal exsist " + externalpermission.PrincipalID.ToString());
						bool IsValid = false;
						bool validByCreated = true;
						Log.ServerLog.Debug("check if id " + Tab.TableName +  " exsist " + externalpermission.ID.ToString());
						string error = externalpermission.Error;
						// The ID and principal lookups run only when the row parsed cleanly;
						// otherwise the parse error is kept and the row cannot pass IsValid.
						if (string.IsNullOrEmpty(externalpermission.Error))
						{
							if (allIds.Contains(externalpermission.ID))
							{
								IsValid = true;
							}
							else
							{
								Log.ServerLog.Debug("id " + Tab.Type.ToString() +  " not valid");
								error = Strings.IDNotValid;
							}


							if (IsValid)
							{
								// A principal ID in the sheet takes precedence over the name. The
								// name is trimmed and compared exactly, case-sensitively, with
								// PrincipalName, and the first match wins.
								if (externalpermission.PrincipalID > 0 || !string.IsNullOrEmpty(externalpermission.PrincipalName))
								{
	
									if (externalpermission.PrincipalID > 0)
									{
										if (principals.ContainsKey(externalpermission.PrincipalID))
										{
											IsPrincipalAvailable = true;
											principalID = externalpermission.PrincipalID;
										}
										else
										{
											Log.ServerLog.Debug("principaid - " + externalpermission.PrincipalID + " not valid");
											error = Strings.UserNotValid;
										}
									}
									else
									{
										var principal = principals.Values.FirstOrDefault(f => f.PrincipalName == externalpermission.PrincipalName.Trim());
										if (principal != null)
										{
											IsPrincipalAvailable = true;
											principalID = principal.PrincipalID;
										}
										else
										{
											Log.ServerLog.Debug("principal name- " + externalpermission.PrincipalName + " not valid");
											error = Strings.UserNotValid;
										}

									}

								}
								else
								{
									Log.ServerLog.Debug("principal not exists");
									error = Strings.UserNotValid;
								}
							}
						}
						// A negative permission means the label was not recognised. This check
						// runs even after a parse or lookup error and overwrites that message, so
						// the last failing check decides the error text.
						if (externalpermission.Permission < 0)
						{
							Log.ServerLog.Debug("permission - " + externalpermission.Permission + " not valid");
							error = Strings.LicenseNotValid;
						}
						else
						{
							// creator can't chnage his permision
							var dd = list.FirstOrDefault(d => d.ID == externalpermission.ID && d.Value == principalID);
							if(dd != null && dd.Value == principalID)
							{
								var perValueManager = 0;
								// The manager value is looked up under the Hebrew key first and
								// then under "Manager"; if the dictionary holds neither, the
								// lookup throws and the import fails.
								if (permissionData[Tab.Type].ContainsKey("מנהל"))
									perValueManager = permissionData[Tab.Type]["מנהל"];
								else
									perValueManager = permissionData[Tab.Type]["Manager"];

								if (externalpermission.Permission != perValueManager)
								{
									error = Strings.CouldNotChangeCreator;
									validByCreated = false;
								}
                                    
                            }
						}

						// The sheet is recognised by its name, which must equal the enum text
						// "Template". A row that marks the principal as process manager is
						// accepted only if the principal's role label parses to a UserRoleEnum
						// listed in UserLogic.AllowedProcessManagerRoles.
						if (sheet.Name == TypePermission.Template.ToString() && principals.ContainsKey(principalID))
						{
							var principal = principals[principalID];
							UserRoleEnum userRoleEnum;
							bool isRoleValidEnum = Enum.TryParse<UserRoleEnum>(principal.Role, out userRoleEnum);

                            if (externalpermission.IsProcessManager)
                            {
                                if (!isRoleValidEnum || !UserLogic.AllowedProcessManagerRoles.Contains(userRoleEnum))
                                {
                                    validByCreated = false;
                                    error = Strings.InvalidProcessManagersToUser;
                                }
                            }
                        }

						// A row is written only if every check passed; otherwise the last error
						// assigned above is attached and the row goes to the reject list.
						if (IsValid && IsPrincipalAvailable && externalpermission.Permission >= 0 && validByCreated)
						{
							Log.ServerLog.Debug("insert or update row in db values: ID = " + externalpermission.ID.ToString() + ", PrincipalID = " + externalpermission.PrincipalID.ToString() + ", Permission = " + externalpermission.Permission.ToString());
							// Upsert on the pair (object ID, principal): it updates AccessRight
							// when the pair exists and inserts it otherwise. The resolved
							// principalID is used, so rows identified by name are stored under the
							// matching principal's ID.
							sql += $@"
if exists (select * from {Tab.TableUpdate} where {Tab.ID} = {externalpermission.ID} and PrincipalID = {principalID})
	update {Tab.TableUpdate} set AccessRight = {externalpermission.Permission} where {Tab.ID} = {externalpermission.ID}  and PrincipalID = {principalID}
else
	insert into {Tab.TableUpdate} ({Tab.ID} ,PrincipalID, AccessRight) values ({externalpermission.ID},{principalID},{externalpermission.Permission})

";
							if (sheet.Name == TypePermission.Template.ToString())
							{
								if (externalpermission.IsProcessManager)
								{
									// Appends the principal to the template's comma-separated
									// ProcessManagers list unless GetLongArrayEx already finds it
									// there. A row with the flag off does not remove an existing
									// entry.
									var addSql = $@"
if not exists(select T.TemplateID , CONVERT(bigint,  P.Value ) PrincipalID
from ABTemplates T
outer apply GetLongArrayEx(ISNULL (T.ProcessManagers , '') , ',') P
where T.TemplateID = {externalpermission.ID} and  P.Value = '{principalID}')
update ABTemplates set ProcessManagers =
case when ProcessManagers is null or ProcessManagers = '' then '{principalID}'
else ProcessManagers + ',' + '{principalID}' end
where TemplateID = {externalpermission.ID}";
									sql +=addSql;
								}
							}
						}
						else
						{
							Log.ServerLog.Debug("External permission is invalid, adding to error list");
							externalpermission.Error = error;
							permissionList.Add(externalpermission);
						}

					}
				}
				Log.ServerLog.Debug("update rows in table " + Tab.TableUpdate);
				// An empty batch means no row on this sheet was accepted, so no database call is
				// made.
				if (!string.IsNullOrEmpty(sql))
				{
					Log.ServerLog.Debug(sql);
					dbSSAZ.Execute(sql);
				}

				if (permissionList.Count > 0)
				{
					Log.ServerLog.Debug("Creating XLS with rejected External Permmision");
					// The GUID is created by the first sheet that has rejects and reused by later
					// sheets, so one GUID covers all five sheets' errors.
					if (string.IsNullOrEmpty(guid))
					{
						guid = System.Guid.NewGuid().ToString();
						ExternalPermissionErrorsDic[guid] = new Dictionary<TypePermission, List<ExternalPermission>>();
					}
					ExternalPermissionErrorsDic[guid][Tab.Type] = permissionList;
				}
				Log.ServerLog.Debug("End Tab " + Tab.Type.ToString());
			}
			workbook.Close();
			excelEngine.Dispose();
			Log.ServerLog.Debug("Exiting ImportExternalUsers, GUID: " + (guid == "" ? "Is Empty" : guid));
			return guid;
		}
		/// <summary>
		/// Marks notify-only users as external from a two-column sheet (name, email), subject to
		/// the External role license. If the license has no External role, the file is not read and
		/// an empty GUID is returned. Accepted emails are resolved to existing or newly created
		/// users, then flagged through AddExternalUsers.
		/// </summary>
		private string ImportExternalUsers(HttpPostedFile file, bool overwrite, long subDomainID)
		{
			Log.ServerLog.Debug("Entering ImportExternalUsers, file name: " + file.FileName + ", overwrite " + overwrite.ToString() + ", subDomainID: " + subDomainID);
			string guid = "";
			ValidateFileExtension(file, new List<string>() { "xls", "xlsx" });

			List<RoleLicense> roleLicenses = AdminModal.LicenseLogic.License.Roles.Where(r => r.Name == UserRoleEnum.External.ToString()).ToList();
			if (roleLicenses.Count > 0)
			{
				RoleLicense roleLicense = roleLicenses[0];
				List<ABUser> totalExternalUsers = GetExternalUsers(null, false);
				// The main license's sub-domain also owns users whose SubDomainID is null or -1
				// (see GetExternalUsers).
				bool isMainDomain = (subDomainID == AdminModal.LicenseLogic.License.SubDomainID);
				List<ABUser> subDomainExternalUsers = GetExternalUsers(subDomainID, isMainDomain);
				// With overwrite, the sub-domain's current external users are about to be cleared,
				// so their seats go back to the license counters before the rows are checked.
				if (overwrite)
				{
					roleLicense.AvailableCount += subDomainExternalUsers.Count;
					roleLicense.ExistingCount -= subDomainExternalUsers.Count;
				}
				Dictionary<long,ABUser> subDomainExternalUsersIDDic = new Dictionary<long, ABUser>();
				// Dictionary.Add requires unique keys, so each PrincipalID may appear only once in
				// these query results.
				subDomainExternalUsers.ForEach(u => subDomainExternalUsersIDDic.Add(u.PrincipalID, u));

				Dictionary<long, ABUser> totalExternalUsersIDDic = new Dictionary<long, ABUser>();
				totalExternalUsers.ForEach(u => totalExternalUsersIDDic.Add(u.PrincipalID, u));

				List<ABEmail> subDomainExternalUsersEmails = GetExternalUsersEmails(subDomainExternalUsersIDDic);
				Dictionary<string, ABUser> subDomainExternalUsersEmailDic = new Dictionary<string, ABUser>();
				// Email-to-user maps used for the "already external" checks; Add throws if the
				// same email appears twice among these users' email rows.
				subDomainExternalUsersEmails.ForEach(e =>
				{
					if (subDomainExternalUsersIDDic.ContainsKey(e.PrincipalID)) 
						subDomainExternalUsersEmailDic.Add(e.Email, subDomainExternalUsersIDDic[e.PrincipalID]);
				});

				List<ABEmail> totalExternalUsersEmails = GetExternalUsersEmails(totalExternalUsersIDDic);
				Dictionary<string, ABUser> totalExternalUsersEmailDic = new Dictionary<string, ABUser>();
				totalExternalUsersEmails.ForEach(e =>
				{
					if (totalExternalUsersIDDic.ContainsKey(e.PrincipalID)) 
						totalExternalUsersEmailDic.Add(e.Email, totalExternalUsersIDDic[e.PrincipalID]);
				});

				ExcelEngine excelEngine = new ExcelEngine();
				IApplication application = excelEngine.Excel;
				IWorkbook workbook = application.Workbooks.Open(file.InputStream);
				IWorksheet sheet = workbook.Worksheets[0];
				List<ExternalUser> importedExternalUsers = new List<ExternalUser>();
				List<ExternalUser> notImportedExternalUsers = new List<ExternalUser>();
				Log.ServerLog.Debug("Getting data from Excel");
				// Row 1 is the header. Rows missing either the name or the email are skipped
				// silently and do not appear in the error export.
				for (int i = 2; i <= sheet.UsedRange.LastRow; i++)
				{
					Log.ServerLog.Debug("Creating external user from row " + i.ToString());
					ExternalUser externalUser = GetExternalUsersRow(sheet, i);
					if (!string.IsNullOrEmpty(externalUser.Email) && !string.IsNullOrEmpty(externalUser.Name))
					{
						bool validExternalUser = true;
						Log.ServerLog.Debug("Checking if email is Empty");
						if (string.IsNullOrEmpty(externalUser.Email))
						{
							Log.ServerLog.Debug("Email is Empty");
							validExternalUser = false;
							externalUser.IsImported = false;
							externalUser.Error = Strings.EmptyEmail;
						}
						Log.ServerLog.Debug("Checking if email is Valid");
						if (validExternalUser && !AdminModal.UsersLogic.IsEmailValid(externalUser.Email))
						{
							Log.ServerLog.Debug("Email is invalid");
							validExternalUser = false;
							externalUser.IsImported = false;
							externalUser.Error = Strings.InvalidEmail;
						}
						Log.ServerLog.Debug("Checking if user is already external");
						// An email that is already external is rejected unless it belongs to this
						// sub-domain and overwrite is set, because only then was its external flag
						// released above.
						if (validExternalUser && totalExternalUsersEmailDic.ContainsKey(externalUser.Email))
						{
							if (!subDomainExternalUsersEmailDic.ContainsKey(externalUser.Email) || !overwrite)
							{
								Log.ServerLog.Debug("User is already an external user");
								validExternalUser = false;
								externalUser.IsImported = false;
								externalUser.Error = Strings.UserAlreadyExternal;
							}
						}
						Log.ServerLog.Debug("Checking for license count");
						// The license check is skipped when LicenseCount is -1; otherwise the row
						// is rejected once AvailableCount reaches 0.
						if (validExternalUser && roleLicense.AvailableCount == 0 && roleLicense.LicenseCount != -1)
						{
							Log.ServerLog.Debug("No more licenses");
							validExternalUser = false;
							externalUser.IsImported = false;
							externalUser.Error = Strings.NoMoreExternalLicense;
						}
						Log.ServerLog.Debug("Checking if the user was already imported");
						// A second row with the same email as an already accepted row is rejected,
						// comparing the exact string.
						if (validExternalUser && importedExternalUsers.Where(e => e.Email == externalUser.Email).ToList().Count > 0)
						{
							validExternalUser = false;
							externalUser.IsImported = false;
							externalUser.Error = Strings.UserAlreadyImported;
						}
						if (validExternalUser)
						{
							Log.ServerLog.Debug("Checking if the user is notify only");
							// If the email already belongs to an account, that account's UserType
							// must be 40; any other type is rejected with UserIsNotNotifyOnly.
							// Only the first matching email and first matching user are checked.
							var db =GetDB(false);
							var emails = db.FetchWhere<ABEmail>(e => e.Email == externalUser.Email);
							if (emails.Count > 0)
							{
								var email = emails[0];
								var users = db.FetchWhere<ABUser>(u => u.PrincipalID == email.PrincipalID);
								if (users.Count > 0 && users[0].UserType != 40)
								{
									Log.ServerLog.Debug("User is not notify only");
									validExternalUser = false;
									externalUser.IsImported = false;
									externalUser.Error = Strings.UserIsNotNotifyOnly;
								}
							}
						}
						if (validExternalUser)
						{
							Log.ServerLog.Debug("External user is valid, adding to import list");
							externalUser.IsImported = true;
							importedExternalUsers.Add(externalUser);
							// Each accepted row calls SubtractRole for NotifyOnly on the target
							// sub-domain.
							AdminModal.LicenseLogic.SubtractRole((UserRoleEnum.NotifyOnly).ToString(), subDomainID);
						}
						else
						{
							Log.ServerLog.Debug("External user is invalid, adding to error list");
							notImportedExternalUsers.Add(externalUser);
						}
					}
				}
				// The workbook is released before the database writes, since all row data is
				// already held in the two lists.
				workbook.Close();
				excelEngine.Dispose();

				ClientType defaultClientType = ClientType.Web;
				// The default client type comes from the DefaultClientType server setting; [0]
				// throws if the setting is missing, and a non-numeric value leaves Web in place.
				string defaultClientTypeSetting = AdminModal.SettingsLogic.ServerSettings.Where(s => s.SettingKey == SettingKeys.DefaultClientType.ToString()).ToList()[0].SettingValue;
				int defaultClientTypeValue = 1;
				if (int.TryParse(defaultClientTypeSetting, out defaultClientTypeValue))
				{
					defaultClientType = (ClientType)defaultClientTypeValue;
				}
				// Accepted users that are already external keep their PrincipalID; every other
				// email gets a new notify-only external user created in this sub-domain, and its
				// new ID is copied back for AddExternalUsers.
				foreach (ExternalUser extUser in importedExternalUsers)
				{
					if (totalExternalUsersEmailDic.ContainsKey(extUser.Email))
					{
						extUser.PrincipalID = totalExternalUsersEmailDic[extUser.Email].PrincipalID;
					}
					else
					{
						string subDomainName = "";
						if (AdminStaticFields.LicenseByIDDic.ContainsKey(subDomainID))
						{
							subDomainName = AdminStaticFields.LicenseByIDDic[subDomainID].DomainName;
						}
						User user = AdminModal.UsersLogic.CreateUserOrGroup(new User()
						{
							ClientType = defaultClientType,
							Department = "",
							DisplayName = extUser.Name,
							DomainName = "",
							Emails = new List<EmailItem>() { new EmailItem() { Email = extUser.Email } },
							IsDisabled = false,
							IsExternal = true,
							IsGroup = false,
							IsNT = !PrincipalInfo.IsAnonymous(),
							JobTitle = "",
							LoginName = extUser.Email,
							Role = UserRoleEnum.NotifyOnly.ToString(),
							SubDomains = subDomainName,
							Type = UserType.NotifyOnly,
							UserName = extUser.Name,
							SubDomainID = subDomainID
						}, false, false);
						extUser.PrincipalID = user.PrincipalID;
					}
				}
				// Runs even when nothing was accepted, so with overwrite the sub-domain's external
				// flags are still cleared.
				AddExternalUsers(importedExternalUsers, overwrite, subDomainID);

				if (notImportedExternalUsers.Count > 0)
				{
					Log.ServerLog.Debug("Creating XLS with rejected External users");
					guid = System.Guid.NewGuid().ToString();
					ExternalUsersErrorsDic[guid] = notImportedExternalUsers;
				}
			}
			Log.ServerLog.Debug("Exiting ImportExternalUsers, GUID: " + (guid == "" ? "Is Empty" : guid));
			return guid;
		}

		/// <summary>
		/// Reads column A as the name and column B as the email, turning empty cells into empty
		/// strings so later IsNullOrEmpty checks work.
		/// </summary>
		private ExternalUser GetExternalUsersRow(IWorksheet sheet, int i)
		{
			ExternalUser externalUser = new ExternalUser()
			{
				Name = sheet.Range[i, 1].Value == null ? "" : sheet.Range[i, 1].Value,
				Email = sheet.Range[i, 2].Value == null ? "" : sheet.Range[i, 2].Value,
				Error = ""
			};
			return externalUser;
		}

		/// <summary>
		/// Turns a permission label from the sheet into its numeric access value. The label, Hebrew
		/// or English, is mapped to the matching localized resource text, and that text is looked
		/// up in data. An unknown or differently cased label leaves temp empty and returns -1,
		/// which ImportPermission reports as LicenseNotValid.
		/// </summary>
		private int GetPerrmisionData(string str,Dictionary<string,int> data,ref string error)
		{
			
			var perValue = -1;
			try {
				var temp = string.Empty;
				switch(str) {
					case "מנהל":
					case "Manager":
						temp = Strings.Manager;
						break ;
					case "רגיל":
					case "Regular":
						temp = Strings.Regular;
						break ;
					case "ללא":
					case "None":
						temp = Strings.None;
						break ;
					case "נציג":
					case "Delegate":
						temp = Strings.Delegate;
						break ;
				}
				
				if (data.ContainsKey(temp)) {
							perValue = data[temp];
				}

			} catch (Exception) {
				error = Strings.ValueNotValid;
			}
			return perValue;
		}

        /// <summary>
        /// Only the exact strings in the comparison count as yes; "Yes" or "YES" return false.
        /// </summary>
        private bool GetIsProcessManager(string str)
        {

            if (str == "yes" || str == "כן")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Parses one permission row. Column B holds "Name (ID)", C the principal ID, D the
        /// principal name, E the permission label and F, on the Template sheet only, the
        /// process-manager flag. Failures inside the try become ValueNotValid on the row; the
        /// column B read and the column C/D reads sit outside it, so a failure there propagates and
        /// aborts the import.
        /// </summary>
        private ExternalPermission GetExternalPermisionRow(IWorksheet sheet, int i, Dictionary<string, int> data)
		{
			var permssion = sheet.Range[i, 2].Value.Trim();
			long id = 0;
			var perValue = 0;
			string error = "";
			bool IsManager = false;
			string name = "";
			try
			{
				// Trace for "Sales report (42)": " (" is at 12, so openParenthesIndex is 13; ")"
				// is at 16, so closeParenthesIndex is 15; Substring(14, 2) gives ID 42, and the
				// name is the text before index 13, trimmed to "Sales report".
				var openParenthesIndex = permssion.LastIndexOf(" (") + 1;
				var closeParenthesIndex = permssion.LastIndexOf(")") - 1;
				id = Convert.ToInt64(permssion.Substring(openParenthesIndex + 1, closeParenthesIndex - openParenthesIndex));
				name = permssion.Substring(0, openParenthesIndex).Trim();
				perValue = GetPerrmisionData(sheet.Range[i, 5].Value.Trim(), data, ref error);
                if (sheet.Name == TypePermission.Template.ToString())
                {
                    var manager = sheet.Range[i, 6].Value == null ? "" : sheet.Range[i, 6].Value.Trim();
                    IsManager = GetIsProcessManager(manager);
                }
            }
            catch
			{
				error = SelraNia.Server.Common.Resources.Strings.ValueNotValid;
			}

			var externalPermission = new ExternalPermission()
			{
				ID = id,
				PrincipalID = string.IsNullOrEmpty(sheet.Range[i, 3].Value.Trim()) ? -1 : Convert.ToInt64(sheet.Range[i, 3].Value.Trim()),
				PrincipalName = sheet.Range[i, 4].Value.Trim() == null ? "" : sheet.Range[i, 4].Value.Trim(),
				Permission = perValue,
				Error = error,
				Name = name,
				IsProcessManager = IsManager
			};
			return externalPermission;
		}

		/// <summary>
		/// Rewrites the external flag in one SQL batch. With overwrite, it first clears IsExternal
		/// for every external user, or only for the given sub-domain when it is neither -1 nor the
		/// main license sub-domain. It then sets IsExternal on the imported principals whose
		/// UserType is 40.
		/// </summary>
		private void AddExternalUsers(List<ExternalUser> externalUsers, bool overwrite, long subDomainID)
		{
			Log.ServerLog.Debug("Entering AddExternalUsers externalUsers count: " + externalUsers.Count + " overwrite: " + overwrite.ToString() + " subDomainID: " + subDomainID);
			string principalIds = string.Join(",", externalUsers.Select(u => u.PrincipalID));
			var db = GetDB(false);
			string sql = "";
			if (overwrite)
			{
				sql = "UPDATE ABUsers SET IsExternal = 0 WHERE IsExternal = 1";
				if (subDomainID != -1 && subDomainID != AdminModal.LicenseLogic.License.SubDomainID)
				{
					sql += " AND SubDomainID = " + subDomainID;
				}
			}
			// With no imported users the IN list would be empty, so the second statement is added
			// only when there is at least one ID.
			if (externalUsers.Count > 0)
			{
				sql += "\r\nUPDATE ABUsers SET IsExternal = 1 WHERE PrincipalID IN(" + string.Join(",", externalUsers.Select(u => u.PrincipalID)) + ") AND UserType = 40";
			}
			Log.ServerLog.Debug("Executing sql: " + sql);
			if (!string.IsNullOrEmpty(sql))
			{
				db.Execute(sql);
			}
			Log.ServerLog.Debug("Exiting AddExternalUsers");
		}

		/// <summary>
		/// Live external-user rows for export, produced by the generated GetExternalUsers query for
		/// the sub-domain.
		/// </summary>
		private List<ExternalUser> GetExternalUsersList(long subDomainID)
		{
			Log.ServerLog.Debug("Entering GetExternalUsersList, subDomainID: " + subDomainID);
			var db = GetDB(false);
			var sql = StoredProcedures.SelraNia.GetExternalUsers(subDomainID);
			List<ExternalUser> result = db.Fetch<ExternalUser>(sql);
			Log.ServerLog.Debug("Exiting GetExternalUsersList, number of items: " + result.Count.ToString());
			return result;
		}
		/// <summary>
		/// External notify-only users. A null subDomainID returns them for all sub-domains;
		/// otherwise it returns the given sub-domain, plus users with a null or -1 SubDomainID when
		/// isMainDomain is true.
		/// </summary>
		private List<ABUser> GetExternalUsers(long? subDomainID, bool isMainDomain)
		{
			Log.ServerLog.Debug(String.Format("Entering GetExternalUsers, subDomain: {0}", subDomainID.HasValue ? subDomainID.ToString() : ""));
			var db = GetDB(false);
			List<ABUser> externalUsers = db.FetchWhere<ABUser>(u => ((u.IsExternal == true && u.UserType == (int)UserType.NotifyOnly)) && ((u.SubDomainID == subDomainID || subDomainID == null) || (isMainDomain && (u.SubDomainID == null || (u.SubDomainID == -1)))));
			Log.ServerLog.Debug(String.Format("Exiting GetExternalUsers, externalUsers: {0}", string.Join(",", externalUsers.Select(u => u.PrincipalID))));
			return externalUsers;
		}
		/// <summary>
		/// Loads every email row of the given principals; with no principals it skips the query and
		/// returns an empty list.
		/// </summary>
		private List<ABEmail> GetExternalUsersEmails(Dictionary<long,ABUser> externalUsersIDDic)
		{
			Log.ServerLog.Debug("Entering GetExternalUsersEmails");
			List<ABEmail> externalUsersEmails = new List<ABEmail>();
			if (externalUsersIDDic.Keys.Count > 0)
			{
				var db = GetDB(false);
				string sql = "SELECT * FROM ABEmails WHERE PrincipalID IN (" + string.Join(",", externalUsersIDDic.Keys) + ")";
				externalUsersEmails = db.Fetch<ABEmail>(sql);
			}
			Log.ServerLog.Debug(string.Format("Exiting GetExternalUsersEmails, externalUsersEmails: {0}", string.Join(",", externalUsersEmails.Select(u => u.Email))));
			return externalUsersEmails;
		}

		/// <summary>
		/// With a GUID, exports the rejected rows stored by ImportExternalUsers; without one,
		/// exports the sub-domain's current external users. The Error column is added only in the
		/// GUID case.
		/// </summary>
		private MemoryStream ExportExternalUsers(string guid, long subDomainID, out string filename)
		{
			Log.ServerLog.Debug("Entering ExportExternalUsers, GUID: " + (guid == "" ? "Null" : guid) + ", subDomainID: " + subDomainID);
			var principal = PrincipalInfo.GetPrincipal(false, false);
			filename = "ExportExternalUsers";
			List<ExternalUser> items = null;
			if (!string.IsNullOrWhiteSpace(guid))
			{
				if (ExternalUsersErrorsDic.ContainsKey(guid))
				{
					items = ExternalUsersErrorsDic[guid];
				}
			}
			else
			{
				items = GetExternalUsersList(subDomainID);
			}
			List<GridColumn> columns = GetExternalUsersColumns(guid);
			List<int> redIndexes;
			List<List<string>> list = ConvertListForExcel(items, columns, out redIndexes);
			Log.ServerLog.Debug("Creating Excel");
			ExcelExport excelExport = new ExcelExport(principal.PrincipalID);
			MemoryStream stream = excelExport.CreateExcel(principal, columns, list, null, Strings.ExportExternalUsers, ExportFormat.Excel, redIndexes, false, null, false, false, "");
			return stream;
		}

		/// <summary>
		/// Name and Email always; Error only when a GUID is given, matching the extra cell
		/// ConvertListForExcel adds to rows that carry an error.
		/// </summary>
		private List<GridColumn> GetExternalUsersColumns(string guid)
		{
			List<GridColumn> columns = new List<GridColumn>(){ new GridColumn()
						{
							id = "Name",
							field = "Name",
							name = Strings.Name
						},
						new GridColumn()
						{
							id = "Email",
							field = "Email",
							name = Strings.Email
						}};
			if (!string.IsNullOrEmpty(guid))
			{
				columns.Add(new GridColumn()
				{
					id = "Error",
					field = "Error",
					name = Strings.Error,
					width = 200
				});
			}
			return columns;
		}

		/// <summary>
		/// Produces the header row and then one row per user. A row with an error gets the extra
		/// Error cell, and its index in the output (data index + 1, since the header is at 0) goes
		/// into redIndexes: the third user, i = 2, becomes red row 3.
		/// </summary>
		private List<List<string>> ConvertListForExcel(List<ExternalUser> list, List<GridColumn> columns, out List<int> redIndexes)
		{
			Log.ServerLog.Debug("Entering ConvertListForExcel");
			redIndexes = new List<int>();
			List<List<string>> items = new List<List<string>>();
			items.Add(GetHeaderItemRow(columns));
			Log.ServerLog.Debug("Converting external user items for excel");
			for (int i = 0; i < list.Count; i++)
			{
				ExternalUser item = list[i];
				List<string> listRow = new List<string>() { item.Name, item.Email};
				if (!string.IsNullOrEmpty(item.Error))
				{
					listRow.Add(item.Error);
					redIndexes.Add(i + 1);
				}
				items.Add(listRow);
			}
			Log.ServerLog.Debug("Exiting ConvertListForExcel");
			return items;
		}

		#endregion
		
		#region Hierarchy
		/// <summary>
		/// Reads manager email (column A) and employee email (column B) pairs as displayed text,
		/// drops rows where both are blank, and keeps only the first occurrence of each exact
		/// manager_employee key before passing the list to ImportHierarchyList.
		/// </summary>
		private string ImportHierarchy(HttpPostedFile file, bool overwrite, long subDomainID)
		{
			Log.ServerLog.Debug("Entering ImportHierarchy, file name: " + file.FileName + ", overwrite " + overwrite.ToString() + ", subDomainID: " + subDomainID);
			string guid = "";
			ValidateFileExtension(file, new List<string>() { "xls", "xlsx" });
			ExcelEngine excelEngine = new ExcelEngine();
			IApplication application = excelEngine.Excel;
			IWorkbook workbook = application.Workbooks.Open(file.InputStream);
			IWorksheet sheet = workbook.Worksheets[0];
			List<ManagerEmployee> managerEmployees = new List<ManagerEmployee>();
			Dictionary<string, string> keyDic = new Dictionary<string, string>();
			Log.ServerLog.Debug("Getting data from Excel");
			for (int i = 2; i <= sheet.UsedRange.LastRow; i++)
			{
				ManagerEmployee me = GetManagerEmployeeRow(sheet, i);

				string key = GetKey(me);
				if (!string.IsNullOrWhiteSpace(me.ManagerEmail) || !string.IsNullOrWhiteSpace(me.EmployeeEmail))
				{
					if (!keyDic.ContainsKey(key))
					{
						managerEmployees.Add(me);
						keyDic.Add(key, key);
					}
				}
				
			}
			workbook.Close();
			excelEngine.Dispose();
			guid = ImportHierarchyList(managerEmployees, overwrite, subDomainID);
			Log.ServerLog.Debug(String.Format("Exiting ImportHierarchy, GUID: {0}", (guid == "" ? "Is Empty" : guid)));
			return guid;
		}
		/// <summary>
		/// Writes hierarchy pairs through a staging import. With overwrite it clears the hierarchy
		/// tables for the main sub-domain, or calls ABRemovePrincipalRights for another sub-domain.
		/// It then bulk-inserts the rows, runs ImportManagerEmployee to resolve them and
		/// UpdateManagerEmployeeRelations to rebuild relations, and returns an error GUID if any
		/// row failed.
		/// </summary>
		private string ImportHierarchyList(List<ManagerEmployee> list, bool overwrite, long subDomainID)
		{
			
			Log.ServerLog.Debug("Entering ImportHierarchyList, overwrite " + overwrite.ToString() + ", subDomainID: " + subDomainID);
			var db = GetDB(false);

			if (overwrite)
			{ 
				if (subDomainID == AdminModal.LicenseLogic.License.SubDomainID)
				{
					Log.ServerLog.Debug("Truncating ABManagerEmployee and ABManagerEmployeeRelations");
					db.Execute(@"
				    TRUNCATE TABLE ABManagerEmployee
				    TRUNCATE TABLE ABManagerEmployeeRelations
				    ");
				}
				else
				{
					Log.ServerLog.Debug("Deleting sub domain's data from ABManagerEmployee and ABManagerEmployeeRelations");
					var sql = StoredProcedures.SelraNia.ABRemovePrincipalRights(subDomainID);
					db.Execute(sql);
				}
            }

            Log.ServerLog.Debug("Truncating ABManagerEmployeeImport");
			// The staging table is emptied on every import, overwrite or not, so only this file's
			// rows are resolved.
			db.Execute("TRUNCATE TABLE ABManagerEmployeeImport");

			List<ManagerEmployee> rejectedManagerEmployees = new List<ManagerEmployee>();

			// For any sub-domain other than the main one, rows whose manager or employee email is
			// not a user of that sub-domain are removed here and reported as rejected.
			if (subDomainID != AdminModal.LicenseLogic.License.SubDomainID)
			{
				list = RemoveNonSubDomainManagerEmployees(db, list, subDomainID, ref rejectedManagerEmployees);
			}

			Log.ServerLog.Debug("Inserting data to ManagerEmployees");
			db.InsertBulk(list);
			Log.ServerLog.Debug("Importing ManagerEmployees");
			// ImportManagerEmployee returns the processed rows, and an EmployeeID or ManagerID of
			// -1 marks a row it could not resolve.
			List<ManagerEmployee> result = db.Fetch<ManagerEmployee>("EXEC ImportManagerEmployee");
			db.Execute(";EXEC dbo.UpdateManagerEmployeeRelations");

			string errorGuid = "";

			// If any row is unresolved, the whole result set, resolved rows included, plus the
			// sub-domain rejects becomes the error list; the export only paints the -1 rows red.
			if (result.Exists(i => i.EmployeeID == -1 || i.ManagerID == -1))
			{
				Log.ServerLog.Debug("Error in import, creating XLS");
				errorGuid = System.Guid.NewGuid().ToString();
				if (rejectedManagerEmployees.Count > 0)
					result.AddRange(rejectedManagerEmployees);
				HierarchyErrorsDic[errorGuid] = result;
			}
			else if (rejectedManagerEmployees.Count > 0)
			{
				Log.ServerLog.Debug("Creating XLS with rejected ManagerEmployee lines");
				errorGuid = System.Guid.NewGuid().ToString();
				HierarchyErrorsDic[errorGuid] = rejectedManagerEmployees;
			}
			Log.ServerLog.Debug("Exiting ImportHierarchyList");
			return errorGuid;
		}

		/// <summary>
		/// Keeps the rows whose employee and manager emails both appear, by exact string match, in
		/// the sub-domain's email list. Every other row is copied into rejectedManagerEmployees and
		/// left out of the returned list.
		/// </summary>
		private List<ManagerEmployee> RemoveNonSubDomainManagerEmployees(Database db, List<ManagerEmployee> list, long subDomainID, ref List<ManagerEmployee> rejectedManagerEmployees)
		{
			Log.ServerLog.Debug("Entering RemoveNonSubDomainManagerEmployees, subDomainID: " + subDomainID);
			Log.ServerLog.Debug("Getting subDomain's Emails");
			var sql = StoredProcedures.SelraNia.GetSubDomainUserEmailsList(subDomainID);
			var mails = db.Fetch<string>(sql);
			Log.ServerLog.Debug("Fitering list");
			var filteredList = list.Where(item => mails.Contains(item.EmployeeEmail) && mails.Contains(item.ManagerEmail)).ToList();
			foreach (ManagerEmployee item in list)
			{
				if (!filteredList.Contains(item))
				{
					rejectedManagerEmployees.Add(new ManagerEmployee()
					{
						EmployeeEmail = item.EmployeeEmail,
						EmployeeID = item.EmployeeID,
						EmployeeJobTitle = item.EmployeeJobTitle,
						EmployeeName = item.EmployeeName,
						ManagerEmail = item.ManagerEmail,
						ManagerID = item.ManagerID,
						ManagerJobTitle = item.ManagerJobTitle,
						ManagerName = item.ManagerName
					});
				}
			}
			Log.ServerLog.Debug(String.Format("Exiting RemoveNonSubDomainManagerEmployees, items count in list filter: {0}, rejected items count: {1}", filteredList.Count.ToString(), rejectedManagerEmployees.Count.ToString()));
			return filteredList;
		}

		/// <summary>
		/// Dedup key for a hierarchy row: manager email, underscore, employee email, compared
		/// case-sensitively.
		/// </summary>
		private string GetKey(ManagerEmployee managerEmployee)
		{
			string result = managerEmployee.ManagerEmail + "_" + managerEmployee.EmployeeEmail;
			return result;
		}

		/// <summary>
		/// Uses the cell's displayed Text, with empty cells read as empty strings.
		/// </summary>
		private ManagerEmployee GetManagerEmployeeRow(IWorksheet sheet, int i)
		{
			ManagerEmployee row = new ManagerEmployee()
			{
				ManagerEmail = sheet.Range[i, 1].Text == null ? "" : sheet.Range[i, 1].Text,
				EmployeeEmail = sheet.Range[i, 2].Text == null ? "" : sheet.Range[i, 2].Text
			};
			return row;
		}

		/// <summary>
		/// Exports either the stored hierarchy errors for the GUID or the sub-domain's live
		/// hierarchy. The two columns are the same in both cases; errors are shown only through red
		/// rows.
		/// </summary>
		private MemoryStream ExportHierarchy(string guid, long subDomainID, out string filename)
		{
			Log.ServerLog.Debug("Entering ExportHierarchy, GUID: " + (guid == "" ? "Null" : guid) + ", subDomainID: " + subDomainID);
			var principal = PrincipalInfo.GetPrincipal(false, false);
			filename = "ExportHierarchy";
			List<ManagerEmployee> items = null;
			if (!string.IsNullOrWhiteSpace(guid))
			{
				if (HierarchyErrorsDic.ContainsKey(guid))
				{
					items = HierarchyErrorsDic[guid];
				}
			}
			else
			{
				items = GetHierarchy(subDomainID);
			}
			List<GridColumn> columns = GetHierarchyColumns();
			List<int> redIndexes;
			List<List<string>> list = ConvertListForExcel(items, columns, out redIndexes);
			Log.ServerLog.Debug("Creating Excel");
			ExcelExport excelExport = new ExcelExport(principal.PrincipalID);
			MemoryStream stream = excelExport.CreateExcel(principal, columns, list, null, Strings.ExportHierarchy, ExportFormat.Excel, redIndexes, false, null, false, false, "");
			return stream;
		}

		private List<ManagerEmployee> GetHierarchy(long subDomainID)
		{
			Log.ServerLog.Debug(("Entering GetHierarchy, subDomain: " + subDomainID));
			var sql = StoredProcedures.SelraNia.GetHierarchy(subDomainID);
			var db = GetDB(false);
			List<ManagerEmployee> items = db.Fetch<ManagerEmployee>(sql);
			Log.ServerLog.Debug(String.Format("Exiting GetHierarchy, number of items: {0}", items.Count.ToString()));
			return items;
		}

		private List<GridColumn> GetHierarchyColumns()
		{
			return new List<GridColumn>()
					{
						new GridColumn()
						{
							id = "ManagerEmail",
							field = "ManagerEmail",
							name = Strings.ManagerEmail
						},
						new GridColumn()
						{
							id = "EmployeeEmail",
							field = "EmployeeEmail",
							name = Strings.EmployeeEmail
						}
					};
		}

		/// <summary>
		/// Header row, then one manager/employee row per item. Items with an unresolved ID are
		/// marked red at their list index + 1 to account for the header.
		/// </summary>
		private List<List<string>> ConvertListForExcel(List<ManagerEmployee> list, List<GridColumn> columns, out List<int> redIndexes)
		{
			Log.ServerLog.Debug("Entering ConvertListForExcel");
			redIndexes = new List<int>();
			List<List<string>> items = new List<List<string>>();
			items.Add(GetHeaderItemRow(columns));
			Log.ServerLog.Debug("Converting manager employee items for excel");
			foreach (ManagerEmployee item in list)
			{
				items.Add(new List<string>()
				{
					item.ManagerEmail,
					item.EmployeeEmail
				});
				if (item.EmployeeID == -1 || item.ManagerID == -1)
				{
					redIndexes.Add(list.IndexOf(item) + 1);
				}
			}
			Log.ServerLog.Debug("Exiting ConvertListForExcel");
			return items;
		}

		#endregion
		
		#region Delegates
		/// <summary>
		/// Reads principal email (column A) and delegate email (column B) pairs as displayed text,
		/// skips rows where both are blank, and removes exact duplicates by key before
		/// ImportDelegatesList writes them.
		/// </summary>
		private string ImportDelegates(HttpPostedFile file, bool overwrite, long subDomainID)
		{
			Log.ServerLog.Debug("Entering ImportDelegates, file name: " + file.FileName + ", overwrite " + overwrite.ToString() + ", subDomainID: " + subDomainID);
			ValidateFileExtension(file, new List<string>() { "xls", "xlsx" });
			ExcelEngine excelEngine = new ExcelEngine();
			IApplication application = excelEngine.Excel;
			IWorkbook workbook = application.Workbooks.Open(file.InputStream);
			IWorksheet sheet = workbook.Worksheets[0];
			List<ABPrincipalRightsInport> principalrightsInports = new List<ABPrincipalRightsInport>();
			Dictionary<string, string> keyDic = new Dictionary<string, string>();
			Log.ServerLog.Debug("Getting data from Excel");
			for (int i = 2; i <= sheet.UsedRange.LastRow; i++)
			{
				ABPrincipalRightsInport pr = GetPrincipalRightsInportRow(sheet, i);

				string key = GetKey(pr);
				if (!string.IsNullOrWhiteSpace(pr.DelegateEmail) || !string.IsNullOrWhiteSpace(pr.PrincipalEmail))
				{
					if (!keyDic.ContainsKey(key))
					{
						principalrightsInports.Add(pr);
						keyDic.Add(key, key);
					}
				}
			}
			workbook.Close();
			excelEngine.Dispose();
			string guid = ImportDelegatesList(principalrightsInports, overwrite, subDomainID);
			Log.ServerLog.Debug(string.Format("Exiting ImportDelegates, GUID: {0}", (guid == "" ? "Is Empty" : guid)));
			return guid;
		}
		/// <summary>
		/// Same staging flow as the hierarchy import: optional clearing (a truncate for the main
		/// sub-domain, ABRemovePrincipalRights otherwise), an always-emptied staging table, the
		/// sub-domain filter, bulk insert and then ImportDelegates, whose rows with -1 IDs mark
		/// failures.
		/// </summary>
		private string ImportDelegatesList(List<ABPrincipalRightsInport> list, bool overwrite, long subDomainID)
		{
			Log.ServerLog.Debug("Entering ImportDelegatesList, overwrite " + overwrite.ToString() + ", subDomainID: " + subDomainID);
			var db = GetDB(false);
			if (overwrite)
			{
				if (subDomainID == AdminModal.LicenseLogic.License.SubDomainID)
				{
					Log.ServerLog.Debug("Truncating ABPrincipalRights");
					db.Execute("TRUNCATE TABLE ABPrincipalRights");
				}
				else
				{
					Log.ServerLog.Debug("Deleting sub domain's data from ABPrincipalRights");
					var sql = StoredProcedures.SelraNia.ABRemovePrincipalRights(subDomainID);
					db.Execute(sql);
				}
			}
			Log.ServerLog.Debug("Truncating ABPrincipalRightsInport");
			db.Execute("TRUNCATE TABLE ABPrincipalRightsInport");
			List<AdminModal.Delegate> rejectedDelegates = new List<AdminModal.Delegate>();
			if (subDomainID != AdminModal.LicenseLogic.License.SubDomainID)
			{
				list = RemoveNonSubDomainDelegates(db, list, subDomainID, ref rejectedDelegates);
			}

			Log.ServerLog.Debug("Inserting data to ABPrincipalRightsInport");
			db.InsertBulk(list);
			Log.ServerLog.Debug("Importing Delegates");
			List<AdminModal.Delegate> result = db.Fetch<AdminModal.Delegate>("EXEC ImportDelegates");
			// Group member rights are recalculated after every delegate import, with -1 passed as
			// the argument.
			AdminModal.UsersLogic.UpdateGroupMemmbersRight(-1);
			string errorGuid = "";
			// As in the hierarchy import, one unresolved row turns the full result plus the
			// sub-domain rejects into the error list.
			if (result.Exists(i => i.PrincipalID == -1 || i.DelegatePrincipalID == -1))
			{
				Log.ServerLog.Debug("Error in import, creating XLS");
				errorGuid = System.Guid.NewGuid().ToString();
				if (rejectedDelegates.Count > 0)
					result.AddRange(rejectedDelegates);
				DelegatesErrorsDic[errorGuid] = result;
			}
			else if (rejectedDelegates.Count > 0)
			{
				Log.ServerLog.Debug("Creating XLS with rejected Delegate lines");
				errorGuid = System.Guid.NewGuid().ToString();
				DelegatesErrorsDic[errorGuid] = rejectedDelegates;
			}
			Log.ServerLog.Debug("Exiting ImportDelegatesList");
			return errorGuid;
		}

		/// <summary>
		/// Keeps the rows whose principal and delegate emails are both in the sub-domain's email
		/// list. Rejected rows get -1 for both IDs so the export shows them in red.
		/// </summary>
		private List<ABPrincipalRightsInport> RemoveNonSubDomainDelegates(Database db, List<ABPrincipalRightsInport> list, long subDomainID, ref List<AdminModal.Delegate> rejectedDelegates)
		{
			Log.ServerLog.Debug("Entering RemoveNonSubDomainDelegates, subDomainID: " + subDomainID);
			Log.ServerLog.Debug("Getting subDomain's Emails");
			var sql = StoredProcedures.SelraNia.GetSubDomainUserEmailsList(subDomainID);
			var mails = db.Fetch<string>(sql);
			Log.ServerLog.Debug("Fitering list");
			var filteredList = list.Where(item => mails.Contains(item.PrincipalEmail) && mails.Contains(item.DelegateEmail)).ToList();
			foreach (ABPrincipalRightsInport item in list)
			{
				if (!filteredList.Contains(item))
				{
					rejectedDelegates.Add(new AdminModal.Delegate()
					{
						PrincipalEmail = item.PrincipalEmail,
						DelegateEmail = item.DelegateEmail,
						DelegatePrincipalID = -1,
						PrincipalID = -1
					});
				}
			}
			Log.ServerLog.Debug(String.Format("Exiting RemoveNonSubDomainDelegates, items count in list filter: {0}, rejected items count: {1}", filteredList.Count.ToString(), rejectedDelegates.Count.ToString()));
			return filteredList;
		}

		/// <summary>
		/// Reads the displayed text of columns A and B, with empty cells read as empty strings.
		/// </summary>
		private ABPrincipalRightsInport GetPrincipalRightsInportRow(IWorksheet sheet, int i)
		{
			ABPrincipalRightsInport row = new ABPrincipalRightsInport()
			{
				PrincipalEmail = sheet.Range[i, 1].Text == null ? "" : sheet.Range[i, 1].Text,
				DelegateEmail = sheet.Range[i, 2].Text == null ? "" : sheet.Range[i, 2].Text
			};
			return row;
		}
		/// <summary>
		/// Dedup key: principal email, underscore, delegate email, exact and case-sensitive.
		/// </summary>
		private string GetKey(ABPrincipalRightsInport principalRightsInport)
		{
			string result = principalRightsInport.PrincipalEmail + "_" + principalRightsInport.DelegateEmail;
			return result;
		}

		/// <summary>
		/// Exports stored delegate errors for the GUID, or the sub-domain's live delegates when no
		/// GUID is given.
		/// </summary>
		private MemoryStream ExportDelegates(string guid, long subDomainID, out string filename)
		{
			Log.ServerLog.Debug("Entering ExportDelegates, " + ((guid == "") ? "Null" : (guid)) + ", subDomainID: " + subDomainID);
			var principal = PrincipalInfo.GetPrincipal(false, false);
			filename = "ExportDelegates";
			List<AdminModal.Delegate> items = null;
			if (!string.IsNullOrWhiteSpace(guid))
			{
				if (DelegatesErrorsDic.ContainsKey(guid))
				{
					items = DelegatesErrorsDic[guid];
				}
			}
			else
			{
				items = GetDelegates(subDomainID);
			}
			List<GridColumn> columns = GetDelegatesColumns();
			List<int> redIndexes;
			List<List<string>> list = ConvertListForExcel(items, columns, out redIndexes);
			Log.ServerLog.Debug("Creating Excel");
			ExcelExport excelExport = new ExcelExport(principal.PrincipalID);
			MemoryStream stream = excelExport.CreateExcel(principal, columns, list, null, Strings.ExportDelegates, ExportFormat.Excel, redIndexes, false, null, false, false, "");
			return stream;
		}

		private List<AdminModal.Delegate> GetDelegates(long subDomainID)
		{
			Log.ServerLog.Debug("Entering GetDelegates, subDomain: " + subDomainID);
			var sql = StoredProcedures.SelraNia.GetDelegates(subDomainID);
			var db = GetDB(false);
			List<AdminModal.Delegate> items = db.Fetch<AdminModal.Delegate>(sql);
			Log.ServerLog.Debug(string.Format("Exiting GetDelegates, number of items: {0}", items.Count.ToString()));
			return items;
		}

		private List<GridColumn> GetDelegatesColumns()
		{
			return new List<GridColumn>()
					{
						new GridColumn()
						{
							id = "PrincipalEmail",
							field = "PrincipalEmail",
							name = Strings.PrincipalEmail,
							width = 200
						},
						new GridColumn()
						{
							id = "DelegateEmail",
							field = "DelegateEmail",
							name = Strings.DelegateEmail,
							width = 200
						}
					};
		}

		/// <summary>
		/// Header row, then principal/delegate email rows. Any row with an unresolved principal or
		/// delegate is marked red at list index + 1.
		/// </summary>
		private List<List<string>> ConvertListForExcel(List<AdminModal.Delegate> list, List<GridColumn> columns, out List<int> redIndexes)
		{
			Log.ServerLog.Debug("Entering ConvertListForExcel");
			redIndexes = new List<int>();
			List<List<string>> items = new List<List<string>>();
			items.Add(GetHeaderItemRow(columns));
			Log.ServerLog.Debug("Converting manager employee items for excel");
			foreach (AdminModal.Delegate item in list)
			{
				items.Add(new List<string>()
				{
					item.PrincipalEmail,
					item.DelegateEmail
				});
				if (item.PrincipalID == -1 || item.DelegatePrincipalID == -1)
				{
					redIndexes.Add(list.IndexOf(item) + 1);
				}
			}
			Log.ServerLog.Debug("Exiting ConvertListForExcel");
			return items;
		}
		#endregion

		#region vacations
		/// <summary>
		/// Reads vacation rows (date, description, additional info). Each row expands into one or
		/// more vacation records; a row with any error is rejected as a whole, even if some of its
		/// entries were valid. Accepted records are deduplicated and written, and rejected rows are
		/// filed under a GUID.
		/// </summary>
		private string ImportVacations(HttpPostedFile file, bool overwrite, long subDomainID)
		{
			Log.ServerLog.Debug("Entering ImportVacations, file name: " + file.FileName + ", overwrite " + overwrite.ToString() + ", subDomainID: " + subDomainID);
			ValidateFileExtension(file, new List<string>() { "xls", "xlsx" });
			ExcelEngine excelEngine = new ExcelEngine();
			IApplication application = excelEngine.Excel;
			IWorkbook workbook = application.Workbooks.Open(file.InputStream);
			IWorksheet sheet = workbook.Worksheets[0];
			List<VacationsImport> importedVacations = new List<VacationsImport>();
			List<VacationsImport> notImportedVacations = new List<VacationsImport>();
			List<ABVacation> abVacations = new List<ABVacation>();
			Dictionary<string, string> keyDic = new Dictionary<string, string>();
			Log.ServerLog.Debug("Getting data from Excel");
			for (int i = 2; i <= sheet.UsedRange.LastRow; i++)
			{
				VacationsImport vacationRow = GetVacationsImportRow(sheet, i);
				// The row is passed by ref because the conversion appends its error messages to
				// vacationRow.Error.
				List<ABVacation> converetedVacations = ConvertImportedRowToVacation(ref vacationRow, subDomainID);
				if (string.IsNullOrEmpty(vacationRow.Error))
				{
					foreach (ABVacation row in converetedVacations)
					{
						// Records sharing PrincipalID and date are kept once. Sub-domain-wide
						// records all have PrincipalID 0, so two of them on one date for different
						// sub-domains share a key, and only the first is kept.
						string key = GetKey(row);
						if (!keyDic.ContainsKey(key))
						{
							abVacations.Add(row);
							keyDic.Add(key, key);
						}
					}
				}
				else
				{
					notImportedVacations.Add(vacationRow);
				}
			}
			workbook.Close();
			excelEngine.Dispose();
			// Runs even when every row was rejected, so with overwrite the existing vacations are
			// still cleared.
			ImportVacationsList(abVacations, overwrite, subDomainID);
			string guid = "";
			if (notImportedVacations.Count > 0)
			{
				Log.ServerLog.Debug("Creating XLS with rejected Vacation lines");
				guid = System.Guid.NewGuid().ToString();
				VacationsErrorsDic[guid] = notImportedVacations;
			}
			Log.ServerLog.Debug(string.Format("Exiting ImportVacations, GUID: {0}", (guid == "" ? "Is Empty" : guid)));
			return guid;
		}
		private void ImportVacationsList(List<ABVacation> list, bool overwrite, long subDomainID)
		{
			Log.ServerLog.Debug("Entering ImportVacationsList, overwrite " + overwrite.ToString() + ", subDomainID: " + subDomainID);
			var db = GetDB(false);
			if (overwrite)
			{
				if (subDomainID == AdminModal.LicenseLogic.License.SubDomainID)
				{
					Log.ServerLog.Debug("Truncating ABVacations");
					db.Execute("TRUNCATE TABLE ABVacations");
				}
				else
				{
					Log.ServerLog.Debug("Deleting sub domain's data from ABVacations");
					var removeSql = StoredProcedures.SelraNia.ABRemoveVacations(subDomainID);
					db.Execute(removeSql);
				}
			}
			Log.ServerLog.Debug("Inserting data to ABVacations");
			const string sql = @"IF NOT EXISTS (SELECT * FROM ABVacations WHERE PrincipalID = @0 AND VacationDate = @1 AND SubDomains = @3)
INSERT INTO ABVacations (PrincipalID, VacationDate, VacationDescription, SubDomains) VALUES (@0, @1, @2, @3)";
			Log.ServerLog.Debug("Importing ABVacations");
			foreach (ABVacation row in list)
			{
				// Only the date part is stored, and null description or sub-domain values become
				// empty strings so the existence check compares like with like.
				db.Execute(sql, row.PrincipalID, row.VacationDate.Date, row.VacationDescription ?? "", row.SubDomains ?? "");
			}
			Log.ServerLog.Debug("Exiting ImportVacationsList");
		}

		/// <summary>
		/// Column A is read as a native date when the cell holds one. Otherwise its text is parsed
		/// with the date part of the user's DateFormat (the text before the first space, so
		/// "dd/MM/yyyy HH:mm" gives "dd/MM/yyyy") in the current culture. A text that does not
		/// match makes ParseExact throw, which fails the whole import.
		/// </summary>
		private VacationsImport GetVacationsImportRow(IWorksheet sheet, int i)
		{
			DateTime vacationDate;
			if (sheet.Range[i, 1].HasDateTime)
			{
				vacationDate = sheet.Range[i, 1].DateTime;
			}
			else
			{
				PrincipalItem principal = PrincipalInfo.GetPrincipal(false, false);
				vacationDate = DateTime.ParseExact(sheet.Range[i, 1].Value, principal.DateFormat.Split(new string[]{" "}, StringSplitOptions.None)[0], Thread.CurrentThread.CurrentCulture);
			}
			VacationsImport row = new VacationsImport()
			{
				VacationDate = vacationDate,
				VacationDescription = sheet.Range[i, 2].Value == null ? "" : sheet.Range[i, 2].Value,
				AdditionalInfo = sheet.Range[i, 3].Value == null ? "" : sheet.Range[i, 3].Value,
				Error = ""
			};
			return row;
		}

		/// <summary>
		/// Expands the comma-separated additional info into vacation records. Numeric tokens are
		/// principal IDs and other tokens are sub-domain names; empty info means one
		/// sub-domain-wide record. Failing tokens append a line to row.Error and are skipped.
		/// </summary>
		private List<ABVacation> ConvertImportedRowToVacation(ref VacationsImport row, long subDomainID) 
		{
			List<ABVacation> result = new List<ABVacation>();
			if (!string.IsNullOrEmpty(row.AdditionalInfo))
			{
				List<string> additionalInfoPrincipals = row.AdditionalInfo.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries).ToList();
				List<long> subDomainPrincipalIDs = AdminModal.UsersLogic.GetPrincipalIDsBySubDomain(subDomainID, false);
				foreach (string principalKey in additionalInfoPrincipals)
				{
					long principalID;
					// long.TryParse accepts surrounding spaces, so "1, 15" yields IDs 1 and 15;
					// sub-domain tokens are not trimmed, so " Sales" only matches a sub-domain
					// whose name has that leading space.
					if (long.TryParse(principalKey, out principalID))
					{
						Principal principal = null;
						try
						{
							// A cache lookup that throws is reported as UserNotValid, while a null
							// result skips the token without any error.
							principal = PrincipalCache.GetPrincipal(principalID);
						} catch (Exception) {
							row.Error += String.Format("{0} ('{1}') {2}", Strings.UserNotValid, principalKey, Environment.NewLine);
							continue;
						}
						if (principal != null)
						{
							// If the import is done by the main sub domain the vacation are added to all sub domains
							if (subDomainID == AdminModal.LicenseLogic.License.SubDomainID)
							{
								result.Add(new ABVacation() { PrincipalID = principalID, VacationDate = row.VacationDate, VacationDescription = row.VacationDescription, SubDomains = "" });
							}
							else
							{
								// Outside the main sub-domain, a principal must belong to the
								// importing sub-domain, and the record is tagged with that
								// sub-domain's name.
								if (!subDomainPrincipalIDs.Contains(principalID)) {
									row.Error += string.Format("{0} ({1}: '{2}', {3}: '{4}'){5}", Strings.ValueNotValid, Strings.User, principalKey, Strings.SubDomains, subDomainID, Environment.NewLine);
									continue;
								}
								string subDomainName = "";
								if (AdminStaticFields.LicenseByIDDic.ContainsKey(subDomainID))
								{
									subDomainName = AdminStaticFields.LicenseByIDDic[subDomainID].DomainName;
								}
								result.Add(new ABVacation() { PrincipalID = principalID, VacationDate = row.VacationDate, VacationDescription = row.VacationDescription, SubDomains = subDomainName });
							}
						}
					}
					else
					{
						// A named sub-domain must exist. The main sub-domain may target any
						// existing one, while other sub-domains may only name themselves, compared
						// case-insensitively.
						if (!SubDomainExists(principalKey))
						{
							row.Error += string.Format("{0} ({1}: '{2}'){3}", Strings.ValueNotValid, Strings.SubDomains, principalKey, Environment.NewLine);
							continue;
						}
						if (subDomainID == AdminModal.LicenseLogic.License.SubDomainID)
						{
							result.Add(new ABVacation() { PrincipalID = 0, VacationDate = row.VacationDate, VacationDescription = row.VacationDescription, SubDomains = principalKey });
						}
						else
						{
							string subDomainName = "";
							if (AdminStaticFields.LicenseByIDDic.ContainsKey(subDomainID))
							{
								subDomainName = AdminStaticFields.LicenseByIDDic[subDomainID].DomainName;
							}
							if (subDomainName.ToUpper() != principalKey.ToUpper())
							{
								row.Error += string.Format("{0} ({1}: '{2}'){3}", Strings.ValueNotValid, Strings.SubDomains, principalKey, Environment.NewLine);
								continue;
							}
							result.Add(new ABVacation() { PrincipalID = 0, VacationDate = row.VacationDate, VacationDescription = row.VacationDescription, SubDomains = subDomainName });
						}
					}
				}
			}
			else
			{
				string subDomainName = "";
				if (AdminStaticFields.LicenseByIDDic.ContainsKey(subDomainID))
				{
					subDomainName = AdminStaticFields.LicenseByIDDic[subDomainID].DomainName;
				}
				// With no additional info the vacation applies to the whole sub-domain:
				// PrincipalID 0, with SubDomains empty for the main sub-domain or the sub-domain's
				// name otherwise.
				result.Add(new ABVacation() { PrincipalID = 0, VacationDate = row.VacationDate, VacationDescription = row.VacationDescription, SubDomains = (subDomainID == AdminModal.LicenseLogic.License.SubDomainID ? "" : subDomainName) });
			}
			return result;
		}

		/// <summary>
		/// Exact, case-sensitive match against the names returned by GetSubDomains(false).
		/// </summary>
		private bool SubDomainExists(string subDomain)
		{
			List<IDNameItem> subDomains = AdminModal.UsersLogic.GetSubDomains(false);
			return subDomains.Where(sd => sd.Name == subDomain).ToList().Count > 0;
		}
		/// <summary>
		/// Dedup key: principal ID, underscore, date formatted as a short date in the current
		/// culture, so the time of day is ignored.
		/// </summary>
		private string GetKey(ABVacation vacation)
		{
			string result = vacation.PrincipalID + "_" + vacation.VacationDate.ToShortDateString();
			return result;
		}

		/// <summary>
		/// With a GUID, exports that import's rejected permission rows per sheet, marked as errors
		/// even when the GUID is unknown, in which case the dictionary stays empty. Without one,
		/// exports all current rights from GetPermissionData. PermissionExcelExport builds the
		/// workbook.
		/// </summary>
		private MemoryStream ExportPermissions(string guid, long subDomainID, out string filename)
		{
			var columns = GetPermissionsColumns(guid);

            filename = "Permissions";
			var principal = PrincipalInfo.GetPrincipal(false, false);

            Dictionary<TypePermission, List<ExternalPermission>> dataList = new Dictionary<TypePermission, List<ExternalPermission>>();
            var isError = false;
            if (!string.IsNullOrWhiteSpace(guid))
            {
                if (ExternalPermissionErrorsDic.ContainsKey(guid))
                {
                    dataList = ExternalPermissionErrorsDic[guid];
                }
                isError = true;
            }
			else
			{
                dataList = GetPermissionData();
			}
            var PermissionExcelExport = new PermissionExcelExport(dataList, isError);
			return PermissionExcelExport.CreateExcel(principal, columns);
        }

        /// <summary>
        /// Loads all access rights for views, statistics, solutions, public fields and templates in
        /// one query and splits them by type. Template rows also carry IsProcessManager, taken from
        /// the template's ProcessManagers list.
        /// </summary>
        public Dictionary<TypePermission, List<ExternalPermission>> GetPermissionData()
        {
            List<TypePermission> Types = new List<TypePermission>();

            Types = new List<TypePermission>() { TypePermission.View, TypePermission.Statistic, TypePermission.Solution, TypePermission.GlobalField, TypePermission.Template };

            // The temp table expands each template's comma-separated ProcessManagers into
            // TemplateID/PrincipalID pairs, so the template branch can left-join it. Only
            // templates with OwnerID above 1 and fields with IsPrivate = 0 are included, and UNION
            // drops identical rows.
            var sql = @"
select T.TemplateID , CONVERT(bigint,  P.Value ) PrincipalID
into #ProcessManagers
from ABTemplates T
outer apply GetLongArrayEx(T.ProcessManagers , ',') P
where P.Value is not null


select 1 Type, A.ViewID ID,A.Name, P.PrincipalID,P.PrincipalName,VR.AccessRight Permission  , CONVERT(bit , 0) IsProcessManager
from ABViews A
inner join ABViewRights VR on A.ViewID = VR.ViewID
inner join ABPrincipals P on P.PrincipalID = VR.PrincipalID
union
select 2 Type, S.StatisticID ID,S.Name, P.PrincipalID,P.PrincipalName,SR.AccessRight Permission, CONVERT(bit , 0) IsProcessManager
from ABStatistics S
inner join ABStatisticRights SR on S.StatisticID = SR.StatisticID
inner join ABPrincipals P on P.PrincipalID = SR.PrincipalID
union
select 3 Type, S.SolutionID ID,S.Name, P.PrincipalID,P.PrincipalName,SR.AccessRight Permission, CONVERT(bit , 0) IsProcessManager
from ABSolutions S
inner join ABSolutionRights SR on S.SolutionID = SR.SolutionID
inner join ABPrincipals P on P.PrincipalID = SR.PrincipalID
union 
select 4 Type, F.FieldID ID,F.Name, P.PrincipalID,P.PrincipalName,FR.AccessRight Permission, CONVERT(bit , 0) IsProcessManager
from ABFields F
inner join ABFieldRights FR on F.FieldID = FR.FieldID
inner join ABPrincipals P on P.PrincipalID = FR.PrincipalID
where F.IsPrivate  = 0 
union
select 5 Type, T.TemplateID ID,T.Name, P.PrincipalID,P.PrincipalName,TR.AccessRight Permission , 
case when PM.PrincipalID is null then CONVERT(bit , 0) else CONVERT(bit	, 1) end IsProcessManager
from ABTemplates T
inner join ABTemplateRights TR on T.TemplateID = TR.TemplateID
inner join ABPrincipals P on P.PrincipalID = TR.PrincipalID
left join #ProcessManagers PM on PM.TemplateID = T.TemplateID and PM.PrincipalID = P.PrincipalID
where T.OwnerID > 1

";

            var db = GetDB(false);
            var data = db.Fetch<ExternalPermission>(sql);

            Dictionary<TypePermission, List<ExternalPermission>> result = new Dictionary<TypePermission, List<ExternalPermission>>();
            // Rows are grouped by comparing the Type column with each enum's integer value, so the
            // literals 1 to 5 in the query must match the TypePermission values of View through
            // Template. Every type gets a list, empty if it has no rights.
            foreach (var type in Types)
            {
                result.Add(type, data.Where(i => i.Type == (int)type).ToList());
            }


            return result;
        }

		/// <summary>
		/// Exports stored vacation errors for the GUID, or the sub-domain's current vacations; the
		/// Error column appears only in the GUID case.
		/// </summary>
		private MemoryStream ExportVacations(string guid, long subDomainID, out string filename)
		{
			Log.ServerLog.Debug("Entering ExportDelegates, GUID: " + (guid == "" ? "Null" : guid) + ", subDomain: " + subDomainID);
			var principal = PrincipalInfo.GetPrincipal(false, false);
			filename = "ExportVacations";
			List<VacationsImport> items = null;
			if (!string.IsNullOrWhiteSpace(guid))
			{
				if (VacationsErrorsDic.ContainsKey(guid))
				{
					items = VacationsErrorsDic[guid];
				}
			}
			else
			{
				items = GetVacations(subDomainID);
			}
			List<GridColumn> columns = GetVacationsColumns(guid);
			List<int> redIndexes;
			List<List<string>> list = ConvertListForExcel(items, columns, out redIndexes);
			Log.ServerLog.Debug("Creating Excel");
			ExcelExport excelExport = new ExcelExport(principal.PrincipalID);
			MemoryStream stream = excelExport.CreateExcel(principal, columns, list, null, Strings.ExportDelegates, ExportFormat.Excel, redIndexes, false, null, false, false, "");
			return stream;
		}

		/// <summary>
		/// Header row, then one row per vacation. The date is formatted with the user's DateFormat
		/// and cut at the first space so only the date part shows. Rows with an error get the extra
		/// cell and are marked red at index + 1.
		/// </summary>
		private List<List<string>> ConvertListForExcel(List<VacationsImport> list, List<GridColumn> columns, out List<int> redIndexes)
		{
			Log.ServerLog.Debug("Entering ConvertListForExcel");
			redIndexes = new List<int>();
			List<List<string>> items = new List<List<string>>();
			items.Add(GetHeaderItemRow(columns));
			Log.ServerLog.Debug("Converting manager employee items for excel");
			var principal = PrincipalInfo.GetPrincipal(false, false);


            for (int i=0; i<list.Count; i++)
			{
				VacationsImport item = list[i];
				List<string> listRow = new List<string>()
							{
								item.VacationDate.ToString(principal.DateFormat).Split(new string[]{" "}, StringSplitOptions.None)[0],
								item.VacationDescription,
								item.AdditionalInfo
							};
				if (!string.IsNullOrEmpty(item.Error))
				{
					listRow.Add(item.Error);
					redIndexes.Add(i + 1);
				}
				items.Add(listRow);
			}
			Log.ServerLog.Debug("Exiting ConvertListForExcel");
			return items;
		}

		/// <summary>
		/// Column set handed to PermissionExcelExport; the Error column is added only when
		/// exporting the rejected rows of an import.
		/// </summary>
		private List<GridColumn> GetPermissionsColumns(string guid)
		{
			List<GridColumn> columns = new List<GridColumn>()
			{
				new GridColumn() { id = "Type", field = "Type", name = Strings.Type, width = 200 },
				new GridColumn() { id = "ID", field = "ID", name = Strings.Name, width = 200, DataType = enumDataTypes.ID },
				new GridColumn() { id = "PrincipalID", field = "PrincipalID", name = Strings.UserID, width = 200 },
				new GridColumn() { id = "PrincipalName", field = "PrincipalName", name = Strings.Username, width = 200 },
				new GridColumn() { id = "Permission", field = "Permission", name = Strings.Permission, width = 200 }
			};
			if (!string.IsNullOrEmpty(guid))
			{
				columns.Add(new GridColumn()
				{
					id = "Error",
					field = "Error",
					name = Strings.Error,
					width = 200
				});
			}
			return columns;
		}

		/// <summary>
		/// Date, description and additional info, the same layout the import reads from columns A
		/// to C, plus Error when a GUID is given.
		/// </summary>
		private List<GridColumn> GetVacationsColumns(string guid)
		{
			List<GridColumn> columns = new List<GridColumn>(){ new GridColumn()
						{
							id = "VacationDate",
							field = "VacationDate",
							name = Strings.VacationDate,
							width = 200
						},
						new GridColumn()
						{
							id = "VacationDescription",
							field = "VacationDescription",
							name = Strings.VacationDescription,
							width = 200
						},
						new GridColumn()
						{
							id = "AdditionalInfo",
							field = "AdditionalInfo",
							name = Strings.AdditionalInfo,
							width = 200
						}};
			if (!string.IsNullOrEmpty(guid))
			{
				columns.Add(new GridColumn()
				{
					id = "Error",
					field = "Error",
					name = Strings.Error,
					width = 200
				});
			}
			return columns;
		}

		/// <summary>
		/// Current vacations for the sub-domain, loaded with the generated GetVacations query.
		/// </summary>
		private List<VacationsImport> GetVacations(long subDomainID)
		{
			Log.ServerLog.Debug("Entering GetVacations, subDomainID: " + subDomainID);
			var db = GetDB(false);
			var sql = StoredProcedures.SelraNia.GetVacations(subDomainID);
			List<VacationsImport> result = db.Fetch<VacationsImport>(sql);
			Log.ServerLog.Debug("Exiting GetVacations, number of items: " + result.Count.ToString());
			return result;
		}
		#endregion

		#region LookupValues

		/// <summary>
		/// Builds a fixed one-column template: the header plus 20 placeholder rows, the resource
		/// text for "value" followed by 1 to 20. guid and subDomainID are not used, so every call
		/// returns the same content.
		/// </summary>
		private MemoryStream ExportLookupValues(string guid, long subDomainID, out string filename)
		{
			List<GridColumn> columns = new List<GridColumn>(){ new GridColumn()
						{
							id = "Values",
							field = "Values",
							name = Strings.Values,
							width = 200
						}};

			filename = "Lookup values";

			var principal = PrincipalInfo.GetPrincipal(false, false);

			MemoryStream ms = new MemoryStream();

			ExcelExport excelExport = new ExcelExport(principal.PrincipalID);

			var list = new List<List<string>>();
			list.Add(GetHeaderItemRow(columns));
			for (int i=1; i <= 20; i++)
			{
				List<string> listRow = new List<string>()
				{
					Strings.Value + " " + i
				};
				list.Add(listRow);
			}

			return excelExport.CreateExcel(principal, columns, list, null, Strings.Values, ExportFormat.Excel, null, false, null, false, false, "");
		}

		#endregion
	}
}
