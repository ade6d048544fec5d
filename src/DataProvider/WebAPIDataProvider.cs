/*
 * Wraps the database access layer and an optional messaging client behind the methods that the
 * controllers and the auth code call. The constructor may log the settings, then creates
 * DataBaseAccess and starts the messenger. If the messenger cannot start, MessengerEnabled is
 * cleared, so later broadcasts are skipped with a warning instead of failing. Password checks
 * compare a stored hash using SHA1 and the SALT constant, and messages are sent on a background
 * task. The receive, validation and email methods pass straight through to the DB object.
 */
using SLib.Logger;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using JalneNia.DataInterfaceServer.Authorization;
using JalneNia.DataInterfaceServer.Interfaces;
using JalneNia.DataInterfaceServer.Models;
using JalneNia.MessageClasses.Standard;
using SLib.TDMessage.Core;
using System.Reflection;

namespace JalneNia.DataInterfaceServer.DataProvider
{
    public class WebAPIDataProvider : IWebAPIAuthRepository
    {
        #region Members
        /// <summary>
        /// Gets or sets the user identifier.
        /// </summary>
        /// <value>The user identifier.</value>
        public long UserId { get; set; }
        public DataBaseAccess DB { get; private set; }
        /// <summary>
        /// Passed into every password check in GetIdentityUser.
        /// </summary>
        public const string SALT = "JalneNia.WebAPI";
        private readonly IMessengerSettings m_MessengerSettings;
        #endregion



        #region Constructors
        /// <summary>
        /// Initializes a new instance of the <see cref="WebAPIDataProvider"/> class.
        /// </summary>
        /// <param name="settings">The settings.</param>
        public WebAPIDataProvider(Settings settings)
        {
            if (settings.LogSettings)
            {
                // m_Log is an instance field initializer, so it is already set when the
                // constructor body runs.
                m_Log.InfoFormat("Settings: {0}{1}", Environment.NewLine, settings.ToString(2));
            }
            if (DB == null)
                DB = new DataBaseAccess(settings);
            m_MessengerSettings = settings;

            Init(settings);
        }

        private void Init(Settings settings)
        {
            try
            {
                if (settings.MessengerEnabled)
                {
                    try
                    {
                        JalneNiaMessageClientHelper.Instance.InitMessenger(settings.MessengerProvider, settings.MessengerBrokerName, settings.MessengerHost, settings.MessengerPort, settings.MessengerUser, settings.MessengerPassword, MessageSerializerEnum.Json);
                    }
                    catch (Exception messengerException)
                    {
                        m_Log.Error("Can`t init Messaging Client", messengerException);
                        // Clears the flag on the same settings object that m_MessengerSettings
                        // refers to, so the broadcast methods treat the messenger as disabled;
                        // construction still continues.
                        settings.MessengerEnabled = false;
                    }
                }
                else
                    m_Log.Warn("Messenger is not Enabled! Broadcasting messages is not possible, please check settings ...");
            }
            catch (Exception e)
            {
                // Errors outside messenger start-up are logged and rethrown, so the constructor
                // fails and no provider is created.
                m_Log.Error("Could not start API", e);
                throw;
            }
        }
        #endregion

        protected readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);
       

        protected void BroadcastMessage(object sender, TdMessage message)
        {
            if (!m_MessengerSettings.MessengerEnabled)
            {
                m_Log.WarnFormat("Could not send Message: {0} - Messenger is not enabled", message.Name, false);
                return;
            }
            try
            {
                m_Log.DebugFormat("  >> Sending Message: {0} - {1}", message.Name, message);
                JalneNiaMessageClientHelper.Instance.BroadcastMessage(sender, message.Name, message);
            }
            catch (Exception exception)
            {
                // A failure is logged and swallowed, so one bad message does not stop the rest of
                // a batch.
                m_Log.Warn("Failed to broadcast a message.", exception, false);
            }
        }
        /// <summary>
        /// Returns at once, and the messages go out in list order on a long-running task that is
        /// not awaited. The list is read on that task, so changing it afterwards can break the
        /// enumeration.
        /// </summary>
        public void SendAndForgetMessages(List<TdMessage> messages)
        {
            if (messages == null || messages.Count == 0)
                return;

            if (!m_MessengerSettings.MessengerEnabled)
            {
                m_Log.Warn("Could not send Messages. Messenger is not enabled");
                return;
            }
            Task.Factory.StartNew(() =>
            {
                foreach (var message in messages)
                {
                    BroadcastMessage(this, message);
                }
                var logger = LogWrapperManager.GetLogWrapper(MethodInfo.GetCurrentMethod().DeclaringType);
                logger.Debug("  Done! All Messages Sent.");
            }, TaskCreationOptions.LongRunning).ConfigureAwait(false);

        }

        public IdentityUser GetIdentityUser(string userName, string password)
        {
            var dbUser = DB.GetIdentityUser(userName);

            // Returns null both for an unknown user and for a wrong password, so callers cannot
            // tell the two cases apart.
            return dbUser == null || !CryptTools.VerifyHash(dbUser.Password, CryptTools.HashAlgorithmEnum.SHA1, password, SALT) ? null : dbUser;
        }

        public void ChannelValidation(string apiKey)
        {
            DB.ChannelValidation(apiKey);
        }

        public GarrilinReceiveResponseModel WriteGarrilinReceiveDataTest()
        {
            return DB.WriteGarrilinReceiveDataTest(null);
        }

        public GarrilinReceiveResponseModel WriteGarrilinReceiveData(IGarrilinReceiveDataModel item)
        {
            return DB.WriteGarrilinReceiveData(item, null);
        }
        /// <summary>
        /// The two overloads differ only in whether an exception or a message text describes the
        /// failure; both defer to DB.
        /// </summary>
        public void SendErrorEmail(string ref1, string jsonPayload, Exception exception, bool test)
        {
            DB.SendErrorEmail(ref1,jsonPayload, exception, test);
        }
        public void SendErrorEmail(string ref1, string jsonPayload, string message, bool test)
        {
            DB.SendErrorEmail(ref1, jsonPayload, message, test);
        }
        public void SendSerializeErrorEmail(string ref1, string jsonPayload, string message, bool test)
        {
            DB.SendSerializeErrorEmail(ref1, jsonPayload, message, test);
        }
    }
}
