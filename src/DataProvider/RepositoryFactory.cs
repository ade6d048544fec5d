/*
 * Creates, on first request, the single WebAPIDataProvider that serves as both auth repository and
 * data provider, and waits for its database connection before handing it out.
 */
using System;

namespace JalneNia.DataInterfaceServer.DataProvider
{
    public static class RepositoryFactory
    {
        private static readonly object m_InitLocker = new object();
        private static Interfaces.IWebAPIAuthRepository m_AuthRepository;
        private static WebAPIDataProvider m_DataProvider;

        public static Interfaces.IWebAPIAuthRepository GetAuthRepository()
        {
            if (m_AuthRepository == null)
                Init();

            return m_AuthRepository;
        }


        public static WebAPIDataProvider GetDataProvider()
        {
            if (m_DataProvider == null)
                Init();

            return m_DataProvider;
        }

        private static void Init()
        {
            lock (m_InitLocker)
            {
                // Checked again under the lock, so threads that waited while another thread
                // initialised return without creating a second provider.
                if (m_AuthRepository != null && m_DataProvider != null)
                    return;

                var webAPIDataProvider = new WebAPIDataProvider(Settings.Instance);

                // Polls up to 50 times, 100 ms apart (about five seconds), for the connection. If
                // it is still not connected, an exception is thrown and both fields stay null, so
                // the next call tries again.
                for (var i = 0; i < 50; i++)
                {
                    if (webAPIDataProvider.DB.Status == SLib.TDData.Core.TDDBCore.TDDBCoreStatusEnum.Connected)
                    {
						break;
                    }
					System.Threading.Thread.Sleep(100);
				}

				if (webAPIDataProvider.DB.Status != SLib.TDData.Core.TDDBCore.TDDBCoreStatusEnum.Connected)
					throw new Exception($"Could not continue. DataProvider {webAPIDataProvider.DB.Status}");

                m_AuthRepository = webAPIDataProvider;
                m_DataProvider = webAPIDataProvider;
            }
        }
    }
}
