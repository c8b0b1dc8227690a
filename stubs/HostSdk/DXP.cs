// Stand-in for the PCB design host's DXP SDK, written from the callers in src/Class1.cs. It is no
// host: it only keeps open documents, running servers and registered commands, so that the
// plug-in's code can run.
using System.Collections.Generic;

namespace DXP
{
    public interface IServerDocument
    {
        string Kind { get; }
        string FileName { get; }
    }

    public interface IServerDocumentView
    {
    }

    public interface IClient
    {
        IServerDocument Internal_OpenDocument(string kind, string path);
        void ShowDocumentDontFocus(IServerDocument document);
        object Internal_GetServerModuleByName(string name);
        void StartServer(string name);
    }

    public delegate void CommandHandler(IServerDocumentView view, ref string parameters);

    public class CommandLauncher
    {
        private readonly Dictionary<string, CommandHandler> _commands =
            new Dictionary<string, CommandHandler>();

        public void RegisterCommand(string name, CommandHandler handler, object data)
        {
            _commands[name] = handler;
        }

        // The host's side: false when no command of that name was registered.
        public bool LaunchCommand(string name, IServerDocumentView view, string parameters)
        {
            CommandHandler handler;
            if (!_commands.TryGetValue(name, out handler)) return false;
            handler(view, ref parameters);
            return true;
        }
    }

    public abstract class ServerModule
    {
        protected ServerModule(IClient client, string name)
        {
        }

        public CommandLauncher CommandLauncher { get; } = new CommandLauncher();

        protected abstract IServerDocument NewDocumentInstance(string docKind, string fileName);

        protected virtual void InitializeCommands()
        {
        }

        internal void Start()
        {
            InitializeCommands();
        }
    }

    public class ServerDocument : IServerDocument
    {
        public ServerDocument(string kind, string fileName)
        {
            Kind = kind;
            FileName = fileName;
        }

        public string Kind { get; }
        public string FileName { get; }
    }

    public class Client : IClient
    {
        private readonly Dictionary<string, object> _servers = new Dictionary<string, object>();
        private readonly List<IServerDocument> _documents = new List<IServerDocument>();

        public Client()
        {
            _servers["PCB"] = new PCB.PCBServer(this);
        }

        public IReadOnlyList<IServerDocument> Documents => _documents;

        public IServerDocument CurrentDocument { get; private set; }

        // As the host does when it takes a module: the module is started, which registers its
        // commands.
        public void AddServerModule(ServerModule module)
        {
            module.Start();
        }

        public IServerDocument Internal_OpenDocument(string kind, string path)
        {
            if (!System.IO.File.Exists(path)) return null;
            var document = new ServerDocument(kind, System.IO.Path.GetFullPath(path));
            _documents.Add(document);
            return document;
        }

        public void ShowDocumentDontFocus(IServerDocument document)
        {
            CurrentDocument = document;
        }

        public object Internal_GetServerModuleByName(string name)
        {
            object server;
            return _servers.TryGetValue(name, out server) ? server : null;
        }

        // PCB runs from the start; the importer manager is the one server started on demand.
        public void StartServer(string name)
        {
            if (name == "ImporterManager" && !_servers.ContainsKey(name))
                _servers[name] = new PCB.ImporterManager(this);
        }
    }
}
