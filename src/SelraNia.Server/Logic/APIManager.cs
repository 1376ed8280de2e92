/*
 * Lazily creates one SettingsLogic on first access, checking null again under a lock on this
 * instance so concurrent first callers share it.
 */
using SelraNia.Common.API;
using SelraNia.Common.Config;

namespace SelraNia.Server.Logic {
	public partial class APIManager : IAPIManager {

		private SettingsLogic m_SettingsLogic;
		public ISettingsLogic SettingsLogic {
			get {
				if (m_SettingsLogic == null) {
					{
						System.Threading.Monitor.Enter(this);
						if (m_SettingsLogic == null) {
							m_SettingsLogic = new SettingsLogic();
						}
						System.Threading.Monitor.Exit(this);
					}
				}
				return m_SettingsLogic;
			}
		}
	}
}
