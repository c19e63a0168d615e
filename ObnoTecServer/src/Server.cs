/*
 * Runs a TCP listener on a background task and serves each accepted connection on its own task,
 * which reads until the peer closes. Open connections are kept in a shared list under a lock so
 * Stop can close them all; closing one ends its serving task, which then raises
 * ClientDisconnected. Start must come before Stop, and the database connection lives from Start to
 * Stop.
 */
namespace ObnoTec
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading.Tasks;
    using Microsoft.Data.Sqlite;
    using ObnoTec.Models;
    using ObnoTecServer;

    /// <summary>
    /// Event data carrying one result value.
    /// </summary>
    public class ResultEventArgs<T> : EventArgs
    {
        public ResultEventArgs(T result)
        {
            Result = result;
        }

        public T Result { get; private set; }
    }

    /// <summary>
    /// Listens for clients on a TCP port and holds the database open while it runs. Each
    /// accepted connection is a Client until it closes; the events are raised on the UI thread.
    /// </summary>
    public class Server
    {
        private readonly List<TcpClient> connections = new List<TcpClient>();
        private TcpListener listener;
        private SqliteConnection database;

        public event EventHandler<ResultEventArgs<Client>> ClientConnected;
        public event EventHandler<ResultEventArgs<Client>> ClientDisconnected;

        /// <summary>
        /// Opens the server's database, creating it when missing.
        /// </summary>
        public static SqliteConnection OpenDatabase()
        {
            // Pooling is off, so disposing the connection closes the database file at once.
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = App.DatabaseFile, Pooling = false }.ToString());
            connection.Open();
            return connection;
        }

        public void Start(Int32 port)
        {
            database = OpenDatabase();
            listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            // The loop keeps its own listener, so Stop clearing the field doesn't affect it.
            var current = listener;
            Task.Run(() => AcceptClients(current));
        }

        public void Stop()
        {
            listener?.Stop();
            listener = null;
            lock (connections)
            {
                connections.ForEach(c => c.Dispose());
            }
            database?.Dispose();
            database = null;
        }

        private async Task AcceptClients(TcpListener current)
        {
            while (true)
            {
                TcpClient connection;
                try
                {
                    // Stop ends a pending accept with one of the caught exceptions, which ends the
                    // loop.
                    connection = await current.AcceptTcpClientAsync();
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                {
                    return; // stopped
                }
                // Not awaited, so accepting goes on while the connection is served.
                _ = Task.Run(() => Serve(connection));
            }
        }

        private void Serve(TcpClient connection)
        {
            var client = new Client(connection.Client.RemoteEndPoint.ToString(), DateTime.Now);
            lock (connections)
            {
                connections.Add(connection);
            }
            Raise(ClientConnected, client);
            try
            {
                var stream = connection.GetStream();
                var buffer = new Byte[1024];
                // Incoming bytes are discarded; Read returns 0 only when the peer closes the
                // connection.
                while (stream.Read(buffer, 0, buffer.Length) > 0)
                {
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // closed by Stop
            }
            finally
            {
                lock (connections)
                {
                    connections.Remove(connection);
                }
                // Runs on every exit path, so each connect event is matched by one disconnect
                // event.
                connection.Dispose();
                Raise(ClientDisconnected, client);
            }
        }

        private void Raise(EventHandler<ResultEventArgs<Client>> handler, Client client)
        {
            // The handler is the event's value when Raise is called, so subscribers added
            // afterwards miss this event.
            Execute.OnUIThread(() => handler?.Invoke(this, new ResultEventArgs<Client>(client)));
        }
    }
}
