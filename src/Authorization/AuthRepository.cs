/*
 * Looks up an identity user by name and password through an injected IWebAPIAuthRepository. The
 * lookup runs on a thread-pool task and logs the name first. Dispose only drops the repository
 * reference.
 */
using Newtonsoft.Json;
using SLib.Logger;
using System;
using System.Data.SqlClient;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;
using JalneNia.DataInterfaceServer.Interfaces;

namespace JalneNia.DataInterfaceServer.Authorization
{
    public class AuthRepository : IDisposable
    {
        private readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);

        private IWebAPIAuthRepository m_Repository;

        public AuthRepository(IWebAPIAuthRepository repository)
        {
            m_Repository = repository;
        }

        /// <summary>
        /// Returns whatever the repository returns, and the provider reads null as bad credentials;
        /// ConfigureAwait(false) keeps the continuation off the caller's context.
        /// </summary>
        public async Task<IdentityUser> FindUser(string userName, string password)
        {
            return await Task.Run(() => {
                m_Log.DebugFormat("Checking user: {0}", userName);

                return m_Repository.GetIdentityUser(userName, password);

            }).ConfigureAwait(false);
        }

        public void Dispose()
        {
            m_Repository = null;
        }
    }
}
