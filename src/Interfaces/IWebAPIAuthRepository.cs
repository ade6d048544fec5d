/*
 * Declares the name-and-password user lookup that AuthRepository delegates to.
 */
using JalneNia.DataInterfaceServer.Authorization;

namespace JalneNia.DataInterfaceServer.Interfaces
{
    public interface IWebAPIAuthRepository
    {
        IdentityUser GetIdentityUser(string userName, string password);
    }
}
