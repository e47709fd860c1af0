// Stand-in for the PDM server's client API: the server keeps its data in the folder named by DOCS_SERVER_DIR.
using System;
using System.IO;
using TFlex.DOCs.Model.References.Macros;

namespace TFlex.DOCs.Model
{
    public class ConnectionLostEventArgs : EventArgs
    {
    }

    public class ServerConnection : IDisposable
    {
        public event EventHandler<ConnectionLostEventArgs> ConnectionLost;

        public string DataDirectory { get; }

        public bool IsConnected { get; private set; }

        public ServerReferences References { get; } = new ServerReferences();

        private ServerConnection(string dataDirectory)
        {
            DataDirectory = dataDirectory;
            IsConnected = Directory.Exists(dataDirectory);
        }

        public static ServerConnection Open()
        {
            return new ServerConnection(Environment.GetEnvironmentVariable("DOCS_SERVER_DIR") ?? "");
        }

        public void Close()
        {
            IsConnected = false;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class ServerReferences
    {
        public MacroReference Macros { get; } = new MacroReference();
    }
}
