/*
 * Holds the service's configuration as a singleton whose properties RefreshSettingsFromConfigFile
 * fills from the config file, each with a fallback default. ApiTools reads APIKeySecret to derive
 * the API key. Startup reads AccessTokenExpireSeconds for the access token lifetime.
 */
using System.ComponentModel;
using System.Text;

using SLib;

namespace JalneNia.DataInterfaceServer
{
    public class Settings : AppSettings
    {
        #region Fields
        private static Settings m_Instance;
        #endregion

        #region Properties
        /// <summary>
        /// Static, so it is never read from the config file; it forms part of the default
        /// APIKeySecret.
        /// </summary>
        public static string ApiVersion { get; } = "1.1";
        public string APIUser { get; set; }
        public bool LogDetailed { get; set; }
        public bool LogReadRequests { get; set; }
        public bool LogSaveRequests { get; set; }
        public bool LogOtherRequests { get; set; }
        public bool LogSettings { get; set; }
        public int AccessTokenExpireSeconds {get;set;}
        public string GarrilinApplicationID { get; set; }
        public string GarrilinAPIKey { get; set; }
        public string APIKeySecret { get; set; }
        public string UKIdentifier { get; set; }
        public string UserEmailList { get; set; }
        public string ErrorEmailList { get; set; }
        public string SerializeErrorEmailList { get; set; }
        public string SuccessBookingEmailList { get; set; }
        public string SuccessCancelEmailList { get; set; }
        public bool AllowCancelNonAPIJobs { get; set; }
        #endregion

        #region Public static methods and properties
        /// <summary>
        /// Created on first read and reused afterwards; nothing here locks the creation.
        /// </summary>
        public static Settings Instance
        {
            get
            {
                return m_Instance ?? (m_Instance = new Settings());
            }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Refreshes the base settings first, then reads each value; the second argument of each
        /// ReadValue call is the fallback for that setting.
        /// </summary>
        public override void RefreshSettingsFromConfigFile()
        {
            base.RefreshSettingsFromConfigFile();

            APIUser = ReadValue("APIUser", "apiclient");
            LogDetailed = ReadValue("LogDetailed", true);
            LogReadRequests = ReadValue("LogReadRequests", false);
            LogSaveRequests = ReadValue("LogSaveRequests", false);
            LogOtherRequests = ReadValue("LogOtherRequests", false);
            LogSettings = ReadValue("LogSettings", false);

            // 7200 seconds is two hours.
            AccessTokenExpireSeconds = ReadValue("AccessTokenExpireSeconds", 7200);
            GarrilinApplicationID = ReadValue("GarrilinApplicationID", string.Empty);
            GarrilinAPIKey = ReadValue("GarrilinAPIKey", string.Empty);
            // The default secret is the project name, a colon and ApiVersion; changing it changes
            // the keys ApiTools generates and accepts.
            APIKeySecret = ReadValue("APIKeySecret", ApiTools.PROJECT_NAME + ":" + ApiVersion);
            UKIdentifier = ReadValue("UKIdentifier", string.Empty);
            UserEmailList = ReadValue("UserEmailList", string.Empty);
            ErrorEmailList = ReadValue("ErrorEmailList", string.Empty);
            SerializeErrorEmailList = ReadValue("SerializeErrorEmailList", string.Empty);
            SuccessBookingEmailList = ReadValue("SuccessBookingEmailList", string.Empty);
            SuccessCancelEmailList = ReadValue("SuccessCancelEmailList", string.Empty);
            AllowCancelNonAPIJobs = ReadValue("AllowCancelNonAPIJobs", false);
        }
        /// <summary>
        /// Writes each property TypeDescriptor reports for this instance as "Name: value" on its
        /// own line, indented by the given number of spaces, with "null" for null values.
        /// </summary>
        public string ToString(int indent)
        {
            string indentText = new string(' ', indent);
            StringBuilder sb = new StringBuilder();
            foreach (PropertyDescriptor pd in TypeDescriptor.GetProperties(this))
            {
                string name = pd.Name;
                object value = pd.GetValue(this);

                sb.AppendLine(string.Format("{0}{1}: {2}", indentText, name, value == null ? "null" : value.ToString()));
            }

            return sb.ToString();
        }
        #endregion
    }
}
