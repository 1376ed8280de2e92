/*
 * Each server logic object is created on its first access and then kept for the life of this
 * APIManager instance. Every getter takes the same m_SyncRoot lock, so two threads making the
 * first call at once still produce only one instance of each logic. Every later read also waits on
 * that lock, even after the logic exists.
 */
using SelraNia.Common.API;

namespace SelraNia.Server.Logic {
	/// <summary>
	/// The rest of IAPIManager (GlobalSettings.Logic): each logic of the server, created once on first use.
	/// </summary>
	public partial class APIManager {

		/// <summary>
		/// The same lock guards all twelve getters, so while one logic's constructor runs, reads of
		/// every other logic are blocked until it returns.
		/// </summary>
		private readonly object m_SyncRoot = new object();

		/// <summary>
		/// Each field stays null until its getter first runs; the fields hold the concrete types,
		/// while the getters return the interfaces.
		/// </summary>
		private DocLogic m_DocLogic;
		private TaskLogic m_TaskLogic;
		private StandAloneLogic m_StandAloneLogic;
		private PrincipalLogic m_PrincipalLogic;
		private FolderLogic m_FolderLogic;
		private LookupValueLogic m_LookupValueLogic;
		private AdminLogic m_AdminLogic;
		private MeetingLogic m_MeetingLogic;
		private FieldLogic m_FieldLogic;
		private DecisionLogic m_DecisionLogic;
		private SearchLogic m_SearchLogic;
		private TemplateLogic m_TemplateLogic;

		/// <summary>
		/// The null check and the assignment both happen inside the lock, which is why two threads
		/// cannot each create their own DocLogic.
		/// </summary>
		public IDocLogic DocLogic {
			get { lock (m_SyncRoot) { return m_DocLogic ?? (m_DocLogic = new DocLogic()); } }
		}

		public ITaskLogic TaskLogic {
			get { lock (m_SyncRoot) { return m_TaskLogic ?? (m_TaskLogic = new TaskLogic()); } }
		}

		public IStandAloneLogic StandAloneLogic {
			get { lock (m_SyncRoot) { return m_StandAloneLogic ?? (m_StandAloneLogic = new StandAloneLogic()); } }
		}

		public IPrincipalLogic PrincipalLogic {
			get { lock (m_SyncRoot) { return m_PrincipalLogic ?? (m_PrincipalLogic = new PrincipalLogic()); } }
		}

		public IFolderLogic FolderLogic {
			get { lock (m_SyncRoot) { return m_FolderLogic ?? (m_FolderLogic = new FolderLogic()); } }
		}

		public ILookupValueLogic LookupValueLogic {
			get { lock (m_SyncRoot) { return m_LookupValueLogic ?? (m_LookupValueLogic = new LookupValueLogic()); } }
		}

		public IAdminLogic AdminLogic {
			get { lock (m_SyncRoot) { return m_AdminLogic ?? (m_AdminLogic = new AdminLogic()); } }
		}

		public IMeetingLogic MeetingLogic {
			get { lock (m_SyncRoot) { return m_MeetingLogic ?? (m_MeetingLogic = new MeetingLogic()); } }
		}

		public IFieldLogic FieldLogic {
			get { lock (m_SyncRoot) { return m_FieldLogic ?? (m_FieldLogic = new FieldLogic()); } }
		}

		public IDecisionLogic DecisionLogic {
			get { lock (m_SyncRoot) { return m_DecisionLogic ?? (m_DecisionLogic = new DecisionLogic()); } }
		}

		public ISearchLogic SearchLogic {
			get { lock (m_SyncRoot) { return m_SearchLogic ?? (m_SearchLogic = new SearchLogic()); } }
		}

		public ITemplateLogic TemplateLogic {
			get { lock (m_SyncRoot) { return m_TemplateLogic ?? (m_TemplateLogic = new TemplateLogic()); } }
		}
	}
}
