/*
 * Data contracts for the token exchange: AuthModel carries the grant type, credentials and key a
 * client posts, and AuthError holds the error code and description returned when authentication
 * fails.
 */
using System.Runtime.Serialization;

namespace JalneNia.DataInterfaceServer.Authorization
{
	[DataContract]
	public class AuthError
	{
		[DataMember(Order = 1)]
		public string Error { get; set; }

		[DataMember(Order = 2)]
		public string Error_description { get; set; }
	}

	[DataContract]
	public class AuthModel
	{
		[DataMember(Order = 1)]
		public string GrantType { get; set; }

		[DataMember(Order = 2)]
		public string UserName { get; set; }

		[DataMember(Order = 3)]
		public string Password { get; set; }

		[DataMember(Order = 4)]
		public string Key { get; set; }
	}
}
