/*
 * Checks Grid password storage. The same password set on two grids is stored as different hashes,
 * yet each still verifies, and only with the exact case. A bare unsalted SHA-256 of the UTF-8
 * password, written into the non-public PasswordHash2 by reflection, must also still verify.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using TalmeVio.Model;
using Xunit;

namespace TalmeVio.Tests.Model
{
	public class GridPasswordTests
	{
		static readonly PropertyInfo StoredHash = typeof(Grid).GetProperty("PasswordHash2", BindingFlags.Instance | BindingFlags.NonPublic);

		[Fact]
		public void TheSamePasswordOnTwoGridsIsStoredSaltedAndStillVerifies()
		{
			var first = new Grid();
			var second = new Grid();
			first.SetPassword("secret");
			second.SetPassword("secret");

			Assert.NotEqual(StoredHash.GetValue(first), StoredHash.GetValue(second));
			Assert.True(first.VerifyPassword("secret"));
			Assert.False(first.VerifyPassword("Secret"));

			var legacy = new Grid();
			using (var sha = SHA256.Create())
				StoredHash.SetValue(legacy, Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes("secret"))));
			Assert.True(legacy.VerifyPassword("secret"));
		}
	}
}
