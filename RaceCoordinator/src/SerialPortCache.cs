using System.Collections.Generic;

namespace RaceCoordinator
{
    /// <summary>
    /// Keeps open serial connections between protocol instances, so a port is not closed and
    /// opened again each time a protocol is rebuilt. A connection is handed out once and handed
    /// back on dispose; Clear closes all of them when the program exits.
    /// </summary>
    public class SerialPortCache
    {
        private static SerialPortCache instance_ = new SerialPortCache();
        private Dictionary<string, SerialConnection> connections_ = new Dictionary<string, SerialConnection>();

        public static SerialPortCache GetInstance()
        {
            return instance_;
        }

        /// <summary>
        /// Takes the cached connection for the port out of the cache; null if there is none.
        /// </summary>
        public SerialConnection GetConnection(string portName)
        {
            lock (connections_)
            {
                SerialConnection connection;
                if (connections_.TryGetValue(portName, out connection))
                {
                    connections_.Remove(portName);
                }
                return connection;
            }
        }

        public void SetConnection(string portName, SerialConnection connection)
        {
            lock (connections_)
            {
                connections_[portName] = connection;
            }
        }

        public void Clear()
        {
            lock (connections_)
            {
                foreach (SerialConnection connection in connections_.Values)
                {
                    connection.Dispose();
                }
                connections_.Clear();
            }
        }
    }
}
