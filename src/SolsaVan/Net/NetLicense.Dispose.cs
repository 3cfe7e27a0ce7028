/*
 * Releases NetLicense's client socket through the standard dispose pattern, at most once,
 * swallowing any exception the socket throws.
 */
using System;


namespace SolsaVan.Net
{
    public partial class NetLicense : IDisposable
    {
        private bool _isDisposed = false; //To fix nunit issue

        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    try
                    {
                        // The socket stays null until Initialise succeeds in creating it.
                        _textTcpSocket?.Dispose();
                    }
                    catch { }
                }

                _isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
