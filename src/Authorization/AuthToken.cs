/*
 * Serializable token reply whose DataMember orders 1 to 5 fix the member sequence: access token,
 * type, lifetime, user and skill step.
 */
using System.Runtime.Serialization;

namespace JalneNia.DataInterfaceServer.Authorization
{
    [DataContract]
    public class AuthToken
    {
        [DataMember(Order = 1)]
        public string Access_token { get; set; }

        [DataMember(Order = 2)]
        public string Token_type { get; set; }

        [DataMember(Order = 3)]
        public long Expires_in { get; set; }

        [DataMember(Order = 4)]
        public string User { get; set; }

        [DataMember(Order = 5)]
        public string SkillStep { get; set; }
    }
}
