// Stand-in for SLib's AppSettings, IDBSettings and IMessengerSettings (the company's settings
// library, not served by any registry): values read from <appSettings> of the program's config file.
using System;
using System.ComponentModel;
using System.Configuration;
using SLib.TDData.Core;
using SLib.TDMessage.Core;

namespace SLib.TDMessage.Core
{
    public interface IMessengerSettings
    {
        bool MessengerEnabled { get; set; }
        string MessengerProvider { get; }
        string MessengerBrokerName { get; }
        string MessengerHost { get; }
        int MessengerPort { get; }
        string MessengerUser { get; }
        string MessengerPassword { get; }
    }
}

namespace SLib
{
    public class AppSettings : IDBSettings, IMessengerSettings
    {
        public AppSettings()
        {
            RefreshSettingsFromConfigFile();
        }

        public string ServiceName { get; set; }

        public string DatabaseProvider { get; set; }
        public string DatabaseHost { get; set; }
        public int DatabasePort { get; set; }
        public string DatabaseID { get; set; }
        public string DatabaseName { get; set; }
        public string DatabaseUser { get; set; }
        public string DatabasePassword { get; set; }
        public string DBRole { get; set; }
        public bool HandledExceptions { get; set; }
        public bool Pooling { get; set; }
        public int MinPoolSize { get; set; }
        public int MaxPoolSize { get; set; }
        public int IncrPoolSize { get; set; }
        public int DecrPoolSize { get; set; }
        public int CommandTimeout { get; set; }
        public int ConnectionLifetime { get; set; }
        public int ConnectionTimeout { get; set; }

        public bool MessengerEnabled { get; set; }
        public string MessengerProvider { get; set; }
        public string MessengerBrokerName { get; set; }
        public string MessengerHost { get; set; }
        public int MessengerPort { get; set; }
        public string MessengerUser { get; set; }
        public string MessengerPassword { get; set; }

        public virtual void RefreshSettingsFromConfigFile()
        {
            ConfigurationManager.RefreshSection("appSettings");
            ServiceName = ReadValue("ServiceName", "localhost");
            DatabaseProvider = ReadValue("DatabaseProvider", "MariaDB");
            DatabaseHost = ReadValue("DatabaseHost", "localhost");
            DatabasePort = ReadValue("DatabasePort", 3306);
            DatabaseID = ReadValue("DatabaseID", string.Empty);
            DatabaseName = ReadValue("DatabaseName", string.Empty);
            DatabaseUser = ReadValue("DatabaseUser", string.Empty);
            DatabasePassword = ReadValue("DatabasePassword", string.Empty);
            DBRole = ReadValue("DBRole", string.Empty);
            Pooling = ReadValue("Pooling", true);
            MinPoolSize = ReadValue("MinPoolSize", 0);
            MaxPoolSize = ReadValue("MaxPoolSize", 100);
            CommandTimeout = ReadValue("CommandTimeout", 30);
            ConnectionLifetime = ReadValue("ConnectionLifetime", 0);
            ConnectionTimeout = ReadValue("ConnectionTimeout", 15);
            MessengerEnabled = ReadValue("MessengerEnabled", false);
        }

        public static T ReadValue<T>(string key, T defaultValue)
        {
            var value = ConfigurationManager.AppSettings[key];
            if (value == null)
                return defaultValue;
            try
            {
                return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }
    }

    public class TDList<T> : System.Collections.Generic.List<T>
    {
        public T Last => Count == 0 ? default(T) : this[Count - 1];
    }
}
