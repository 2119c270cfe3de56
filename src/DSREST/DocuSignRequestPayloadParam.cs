/*
 * One name/value pair for JSON payloads; name is required when deserializing, while a missing
 * value stays null.
 */
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace DocuSign.DSREST
{
    [DataContract]
    public class DocuSignRequestPayloadParam
    {

        [DataMember(Name = "name", IsRequired = true)]
        public string Name { get; set; }

        [DataMember(Name = "value", IsRequired = false)]
        public string Value { get; set; }
    }
}
