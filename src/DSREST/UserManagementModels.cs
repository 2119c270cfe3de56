/*
 * Maps a JSON user listing to UserList and User objects; every member is required, so an entry
 * missing any field fails deserialization.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DocuSign.DSREST {

	[DataContract]
	public class UserList {
		[DataMember(Name = "users", IsRequired = true)]
		public List<User> users { get; set; }
	}

	/// <summary>
	/// Every field, including userType and userStatus, is a plain string; no value is checked or
	/// converted here.
	/// </summary>
	[DataContract]
	public class User {
		[DataMember(Name = "userName", IsRequired = true)]
		public string userName { get; set; }
		[DataMember(Name = "userId", IsRequired = true)]
		public string userId { get; set; }
		[DataMember(Name = "userType", IsRequired = true)]
		public string userType { get; set; }
		[DataMember(Name = "userStatus", IsRequired = true)]
		public string userStatus { get; set; }
		[DataMember(Name = "uri", IsRequired = true)]
		public string uri { get; set; }
		[DataMember(Name = "email", IsRequired = true)]
		public string email { get; set; }
	}
}
