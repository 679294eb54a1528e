/*
 * Wraps one TCP client with its registered port, a last-seen time and a busy flag. TryEnter and
 * Exit give a non-blocking, non-reentrant claim that the poller takes before pinging and releases
 * afterwards.
 */
using System.Net.Sockets;

namespace Pellefen.PELNOTOR.Server.Services.TcpServers.ConnectionRegistry
{
    public class ConnectionWrapper
    {
        public DateTime LastSeenTime { get; set; } = DateTime.Now;
        public TcpClient Client { get; }
        public int CommonPort { get; }

        private readonly object _lock = new();
        private bool _isBusy;

        public ConnectionWrapper(TcpClient client, int commonPort)
        {
            Client = client;
            CommonPort = commonPort;
        }

        public bool TryEnter()
        {
            lock (_lock)
            {
                if (_isBusy)
                    return false;

                _isBusy = true;
                return true;
            }
        }

        public void Exit()
        {
            lock (_lock)
            {
                _isBusy = false;
            }
        }

        /// <summary>
        /// False when the client is null.
        /// </summary>
        public bool Connected => Client?.Connected ?? false;
    }
}
