// The plug-in's jobs, run as the host joins them: the factory gives the module, the stand-in client
// in stubs/ takes it, and its launcher runs a command, whose report is then read back.
using System.IO;
using System.Reflection;
using Xunit;

// Every command writes its report to the same file of the exchange folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AdomBridge.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so every test gets its
    /// own temporary folder and a client with no open documents; only the exchange folder is
    /// shared.
    /// </summary>
    public class PluginTests : System.IDisposable
    {
        private const string ExportReport = "adombridge_exportstep.txt";
        private const string ImportReport = "adombridge_importkicad.txt";

        // The plug-in's own exchange folder, as it stands in the current directory here.
        private static readonly string Exchange = (string)typeof(AdomBridgeModule)
            .GetField("ExchangeDir", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
        private readonly DXP.Client _client = new DXP.Client();

        // So that a report left by an earlier run can be deleted before each launch.
        public PluginTests()
        {
            // CreateDirectory does nothing when the folder exists; without it, File.Delete in
            // Launch would throw DirectoryNotFoundException on a first run.
            Directory.CreateDirectory(Exchange);
        }

        public void Dispose()
        {
            // Request files, boards and STEP outputs all live under this folder and go with it,
            // but reports in the exchange folder stay; each launch deletes its own report first
            // instead.
            Directory.Delete(_dir, true);
        }

        private DXP.ServerModule Load()
        {
            // Each call builds and starts a new module on the same client, so a test that launches
            // twice registers the commands afresh each time.
            var module = (DXP.ServerModule)new CSharpPlugin.PluginFactory().InvokePluginFactory(_client);
            _client.AddServerModule(module);
            return module;
        }

        private string Launch(string command, string parameters, string report)
        {
            string path = Path.Combine(Exchange, report);
            // Deleting first means the report read below can only come from this launch;
            // File.Delete does not fail on an absent file, and ReadAllText throws if the command
            // wrote no report.
            File.Delete(path);
            Assert.True(Load().CommandLauncher.LaunchCommand(command, null, parameters));
            return File.ReadAllText(path);
        }

        private string Request(params string[] lines)
        {
            string path = Path.Combine(_dir, "request.txt");
            // Every call overwrites the same request.txt, so a second launch in one test reads
            // only the newest request.
            File.WriteAllLines(path, lines);
            return "Req=" + path;
        }

        private string NewFile(string name)
        {
            string path = Path.Combine(_dir, name);
            File.WriteAllText(path, "x");
            return path;
        }

        [Fact]
        public void LoadingRegistersTheCommands()
        {
            string log = Path.Combine(Exchange, "adombridge_load.log");
            File.Delete(log);
            Load();
            string text = File.ReadAllText(log);
            Assert.Contains("InvokePluginFactory called", text);
            Assert.Contains("module constructed OK", text);
            Assert.Contains("InitializeCommands: registered Ping, ExportStep, ImportKiCad", text);
        }

        [Fact]
        public void PingEchoesItsParameters()
        {
            string report = Launch("Ping", "Msg=hi|X=1", "adombridge_ping.txt");
            // The raw parameter string is echoed as given, and Msg is picked out of the
            // pipe-separated pairs.
            Assert.Contains("params=Msg=hi|X=1\n", report);
            Assert.Contains("msg=hi\n", report);
            report = Launch("Ping", null, "adombridge_ping.txt");
            Assert.Contains("params=<null>\n", report);
            Assert.Contains("msg=<absent>\n", report);
        }

        [Fact]
        public void ExportStepWritesTheRequestedOptions()
        {
            string board = NewFile("board.PcbDoc");
            string step = Path.Combine(_dir, "board.step");
            // The STEP header checked below expects Holes=Selected as 1, Copper=All as 4,
            // Models=Both as 2, PadHoles=false as all three pad-hole flags false, and
            // componentOptions as 0 although the request gives none.
            string report = Launch("ExportStep", Request("PcbDoc=" + board, "Out=" + step, "Copper=All",
                "Models=Both", "Holes=Selected", "PadHoles=false", "Folded=true"), ExportReport);
            Assert.Contains("holes=Selected padHoles=False copper=All models=Both\nexists=True\n", report);
            // A size whose first digit is nonzero, so the STEP file is not empty.
            Assert.Matches("bytes=[1-9]", report);
            Assert.Contains("'holes=1','mechanicalPadHoles=False','electricalPadHoles=False',"
                + "'freePadHoles=False','copper=4','models=2','componentOptions=0','foldedBoard=True'",
                File.ReadAllText(step));

            // Holes=None sets no option.
            report = Launch("ExportStep", Request("PcbDoc=" + board, "Out=" + step, "Holes=None"),
                ExportReport);
            Assert.Contains("exists=True\n", report);
            // The board path matches as written because the temporary folder's path is already
            // full, as the client stores it; holes follows board directly since it is first in the
            // exporter's option order.
            Assert.Contains("('board=" + board + "','holes=unset',", File.ReadAllText(step));
        }

        [Fact]
        public void ExportStepReportsWhatItLacks()
        {
            Assert.StartsWith("ERROR: need Req=<path to request file>\n",
                Launch("ExportStep", null, ExportReport));
            // Equal rather than Contains: the report holds this one line and nothing else.
            Assert.Equal("ERROR: request file needs PcbDoc= and Out=\n",
                Launch("ExportStep", Request("PcbDoc=" + NewFile("board.PcbDoc")), ExportReport));
            // A board left focused is not the one a PcbDoc that cannot be opened names.
            _client.ShowDocumentDontFocus(_client.Internal_OpenDocument("PCB", NewFile("other.PcbDoc")));
            // This path is never created, so the client cannot open it, and the test expects an
            // error instead of a fallback to the focused other.PcbDoc.
            string missing = Path.Combine(_dir, "missing.PcbDoc");
            Assert.Equal("ERROR: could not resolve board for " + missing + "\n", Launch("ExportStep",
                Request("PcbDoc=" + missing, "Out=" + Path.Combine(_dir, "board.step")), ExportReport));
        }

        [Fact]
        public void ImportKiCadListsTheImporters()
        {
            string report = Launch("ImportKiCad", null, ImportReport);
            Assert.Contains("afterStartServer=PCB.ImporterManager\ncontrollerCount=2\n", report);
            Assert.Contains("[0] name=KiCad", report);
            Assert.Contains("docKind[0]=KiCad PCB", report);
            Assert.Contains("docKind[1]=KiCad Schematic", report);
            Assert.Contains("[1] name=Gerber", report);
        }

        [Fact]
        public void ImportKiCadOpensTheFile()
        {
            string file = NewFile("board.kicad_pcb");
            string report = Launch("ImportKiCad", Request("Mode=Import", "File=" + file), ImportReport);
            Assert.Contains("using controller: KiCad\ncanImportFile=True\n", report);
            Assert.EndsWith("ImportFile returned OK\n", report);
            // The .kicad_pcb extension maps to the PCB document kind, and the stored file name
            // equals the given path since that path is already full.
            Assert.Contains(_client.Documents, d => d.Kind == "PCB" && d.FileName == file);
        }

        [Fact]
        public void ImportKiCadReportsWhatItCannotImport()
        {
            // A request without File= reports the value it got as <null>.
            Assert.Contains("ERROR: Mode=Import needs File=<existing path>, got <null>",
                Launch("ImportKiCad", Request("Mode=Import"), ImportReport));
            string file = NewFile("board.kicad_pcb");
            Assert.Contains("ERROR: no controller named 'Other'",
                Launch("ImportKiCad", Request("Mode=Import", "File=" + file, "Name=Other"), ImportReport));
            string report = Launch("ImportKiCad", Request("Mode=Import", "File=" + NewFile("notes.txt")),
                ImportReport);
            Assert.Contains("canImportFile=False\n", report);
            Assert.Contains("\nTHREW: ", report);
        }
    }
}
