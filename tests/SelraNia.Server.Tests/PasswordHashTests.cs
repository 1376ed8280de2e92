using SelraNia.Server.Utilities;
using Xunit;

namespace SelraNia.Server.Tests
{
	// Login and user admin store SaltedHash.ComputeHash(password) and compare it with what the user types.
	public class PasswordHashTests
	{
		[Fact]
		public void ComputeHash_IsStableAndTellsPasswordsApart()
		{
			// The hash must be the same on every call, or a stored hash would never match again.
			Assert.Equal(SaltedHash.ComputeHash("Secret1"), SaltedHash.ComputeHash("Secret1"));
			Assert.NotEqual(SaltedHash.ComputeHash("Secret1"), SaltedHash.ComputeHash("secret1"));
			Assert.NotEqual("Secret1", SaltedHash.ComputeHash("Secret1"));
		}
	}
}
