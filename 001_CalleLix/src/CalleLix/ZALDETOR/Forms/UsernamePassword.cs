using System;

namespace CalleLix.ZALDETOR.Forms
{
	/// <summary>
	/// A stored login. Ordered by user name, then password, so a sorted list shows the names in
	/// order.
	/// </summary>
	public class UsernamePassword : IComparable
	{
		public readonly string Username;
		public readonly string Password;

		public UsernamePassword(string Username, string Password)
		{
			this.Username = Username;
			this.Password = Password;
		}

		public int CompareTo(object obj)
		{
			UsernamePassword that = (UsernamePassword)obj;
			int q = string.Compare(Username, that.Username);
			return (0 != q) ? q : string.Compare(Password, that.Password);
		}
	}
}
