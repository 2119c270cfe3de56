/*
 * Pairs an id with a name for JSON data; both are optional and stay null when absent.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace DocuSign.DSREST
{
    [DataContract]
    public class PrivilegeForJson
    {

        [DataMember(Name = "id", IsRequired = false)]
        public string id { get; set; }

        [DataMember(Name = "name", IsRequired = false)]
        public string name { get; set; }
    }
}
