using System;
using System.Net;
using System.Threading;

namespace IxnoVia
{
    /// <summary>
    /// Turns TLS 1.2 on for every request of the process. Applied once; later calls, from any
    /// thread, do nothing.
    /// </summary>
    internal static class TlsSetup
    {
        private static int _applied;

        public static void Ensure()
        {
            if (Interlocked.Exchange(ref _applied, 1) == 1)
            {
                return;
            }

            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                AddinLog.Info("TlsSetup securityProtocol=" + ServicePointManager.SecurityProtocol);
            }
            catch (Exception ex)
            {
                AddinLog.Error("TlsSetup failed", ex);
            }
        }
    }
}
