/*
 * Serializes access to shared settings files across processes with a named, machine-wide mutex.
 * The constructor blocks until it owns the mutex or times out, and Dispose releases it, so the
 * protected work is wrapped in a using block on one thread.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Utilities;

namespace ZalraTro
{
    internal class FileLocker : IDisposable
    {
        private const string MutexId = "{481C992E-4400-416D-B3E7-5E1CBCA5EA8A}";
        private readonly bool _hasHandle;

        private Mutex _mutex;

        private void InitMutex()
        {
            _mutex = new Mutex(false, MutexId);
            var securityIdentifier = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            // Granting the world SID full control lets processes under other accounts open and
            // wait on the same mutex; platforms that reject access control keep the default
            // security.
            var mutexAccessRule = new MutexAccessRule(securityIdentifier, MutexRights.FullControl, AccessControlType.Allow);
            var mutexSecurity = new MutexSecurity();
            mutexSecurity.AddAccessRule(mutexAccessRule);

            try
            {
                _mutex.SetAccessControl(mutexSecurity);
            }
            catch (PlatformNotSupportedException)
            {
            }
        }

        public FileLocker(int timeOut)
        {
            InitMutex();

            try
            {
                // A zero or negative timeout waits forever. On timeout the constructor throws, so
                // no Dispose follows, and the mutex is closed here instead.
                _hasHandle = _mutex.WaitOne(timeOut <= 0 ? Timeout.Infinite : timeOut, false);
                if (_hasHandle == false)
                {
                    Logging.Error("FileLocker error: Timeout waiting for exclusive access on SingleInstance");
                    _mutex.Close();
                    throw new TimeoutException("Timeout waiting for exclusive access on SingleInstance");
                }
            }
            catch (AbandonedMutexException ex)
            {
                Logging.Exception(ex);
                // The wait still acquires an abandoned mutex, so the lock is treated as held.
                _hasHandle = true;
            }
        }

        public void Dispose()
        {
            if (_hasHandle == false || _mutex == null)
            {
                return;
            }
            // ReleaseMutex must run on the same thread that acquired the mutex.
            _mutex.ReleaseMutex();
            _mutex.Close();
        }
    }
}
