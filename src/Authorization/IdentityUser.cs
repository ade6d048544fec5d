/*
 * Holds the user record the auth repository returns. The provider reads Id, RefBranch and
 * RefTechnicianSkillStep from it for claims and ticket properties. ToString shows the code and
 * full name but leaves out the password.
 */
using System;

namespace JalneNia.DataInterfaceServer.Authorization
{
    public class IdentityUser
    {
        public long Id { get; set; }

        public string Code { get; set; }

        public long? RefBranch { get; set; }

        public long? RefDepot { get; set; }

        public long? RefVehicle { get; set; }

        public long? RefCommsDevice { get; set; }

        public long? RefTechnicianSkillStep { get; set; }

        public string FirstName { get; set; }

        public string LastName { get; set; }

        public string Password { get; set; }

        public DateTime UpdateDate { get; set; }

        public override string ToString() => "IdentityUser [" + Code + "]: " + FirstName + " " + LastName;
    }
}
