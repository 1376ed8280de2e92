/*
 * Groups the server's logic into thirteen read-only interface properties. Task, decision and
 * meeting logic extend IDocLogic, which extends IStandAloneLogic, so they also carry the document
 * and activity calls.
 */
namespace SelraNia.Common.API
{
	/// <summary>The server's logic, reached through GlobalSettings.Logic (implemented by SelraNia.Server.Logic.APIManager).</summary>
	public interface IAPIManager
	{
		IAdminLogic AdminLogic { get; }
		IDecisionLogic DecisionLogic { get; }
		IDocLogic DocLogic { get; }
		IFieldLogic FieldLogic { get; }
		IFolderLogic FolderLogic { get; }
		ILookupValueLogic LookupValueLogic { get; }
		IMeetingLogic MeetingLogic { get; }
		IPrincipalLogic PrincipalLogic { get; }
		ISearchLogic SearchLogic { get; }
		ISettingsLogic SettingsLogic { get; }
		IStandAloneLogic StandAloneLogic { get; }
		ITaskLogic TaskLogic { get; }
		ITemplateLogic TemplateLogic { get; }
	}
}
