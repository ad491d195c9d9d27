using System;

namespace Torritix.Asimov.ServiceShell.Core
{
    /// <summary>
    /// Opens channels to one named service.
    /// </summary>
    public interface IServiceFactory
    {
        /// <summary>
        /// Opens a channel to the service as T. Disposing what it returns closes that channel.
        /// </summary>
        IDisposable Create<T>(out T service);
    }
}
