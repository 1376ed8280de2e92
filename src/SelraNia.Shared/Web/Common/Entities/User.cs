namespace SelraNia.Shared.Web.Common.Entities
{
	// The credentials of a login: user name, password and the login domain typed in.
	public class User
	{
		public User()
		{
		}

		public User(string username, string password)
		{
			Username = username;
			Password = password;
		}

		public User(string username, string password, string domain)
			: this(username, password)
		{
			Domain = domain;
		}

		public string Username { get; set; }
		public string Password { get; set; }
		public string Domain { get; set; }
	}
}
