/*
 * Exposes a COM-visible factory that the host calls to construct the bridge module. The module
 * then registers three commands: a ping, a board export to an AP203 file, and an importer listing
 * or single-file import. Each command reads pipe-separated key=value parameters, and the two
 * heavier ones also read key=value lines from a request file named by Req. Results are not
 * returned to the caller: each command writes a plain-text report into one shared exchange
 * directory, replacing the previous report of the same name, while load and registration events
 * are appended to a separate log there.
 */
using System;
using System.Runtime.InteropServices;

namespace CSharpPlugin
{
    /// <summary>
    /// AutoDispatch exposes the class to late-bound callers through IDispatch, and the fixed Guid
    /// gives it a stable class identity for COM registration.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [Guid("CDFE1901-218C-5A6A-BEF9-E5BE7083B9FC")]
    [ComVisible(true)]
    public class PluginFactory
    {
        // A rejected load leaves a named trace in the load log.
        public object InvokePluginFactory(DXP.IClient client)
        {
            // Construction happens inside the try, so an exception from the base constructor is
            // logged and turned into a null result instead of reaching the COM caller.
            try
            {
                AdomBridge.AdomBridgeModule.Log("InvokePluginFactory called");
                var module = new AdomBridge.AdomBridgeModule(client);
                AdomBridge.AdomBridgeModule.Log("module constructed OK");
                return module;
            }
            catch (Exception e)
            {
                AdomBridge.AdomBridgeModule.Log(
                    "InvokePluginFactory FAILED: " + e);
                // A null return is the only failure signal the caller gets; the exception text
                // exists only in the log.
                return null;
            }
        }
    }
}

namespace AdomBridge
{
    /// <summary>
    /// Server module that registers command handlers with the host and opens no documents of its
    /// own kind.
    /// </summary>
    public class AdomBridgeModule : DXP.ServerModule
    {
        /// <summary>
        /// Shared directory for both command reports and the load log; Write and Log create it on
        /// demand before each use.
        /// </summary>
        private const string ExchangeDir = @"C:\Users\Public\AdomAltium";
        /// <summary>
        /// Host client used by the handlers to open documents, find other server modules and start
        /// servers.
        /// </summary>
        private readonly DXP.IClient _client;

        public AdomBridgeModule(DXP.IClient client)
            : base(client, "AdomBridge") // Our internal name
        {
            _client = client;
        }

        protected override DXP.IServerDocument NewDocumentInstance(string docKind, string fileName)
        {
            // Returning null means this module supplies no document type of its own.
            return null;
        }

        protected override void InitializeCommands()
        {
            try
            {
                // RegisterCommand is called on the concrete launcher type, so the property is cast
                // first; if it is anything else, nothing is registered and the actual type name is
                // logged.
                var cl = CommandLauncher as DXP.CommandLauncher;
                if (cl == null)
                {
                    Log("InitializeCommands: CommandLauncher is "
                        + (CommandLauncher?.GetType().FullName ?? "null")
                        + ", not DXP.CommandLauncher");
                    return;
                }
                cl.RegisterCommand("Ping", DoPing, null);
                cl.RegisterCommand("ExportStep", DoExportStep, null);
                cl.RegisterCommand("ImportKiCad", DoImportKiCad, null);
                Log("InitializeCommands: registered Ping, ExportStep, ImportKiCad");
            }
            catch (Exception e)
            {
                // The exception is swallowed after logging, so the module stays loaded with
                // whatever commands were registered before the failure.
                Log("InitializeCommands FAILED: " + e);
            }
        }

        private void DoPing(DXP.IServerDocumentView view, ref string parameters)
        {
            try
            {
                // Echoes the raw parameters and the Msg value; for example, "Msg=hi|X=1" gives
                // msg=hi, an absent key shows <absent>, and a null string shows <null>.
                string msg = "AdomBridge Ping OK\n"
                    + "utc=" + DateTime.UtcNow.ToString("O") + "\n"
                    + "params=" + (parameters ?? "<null>") + "\n"
                    + "msg=" + (GetParam(parameters, "Msg") ?? "<absent>") + "\n";
                Write("adombridge_ping.txt", msg);
            }
            catch (Exception e)
            {
                // The failure text goes to the same file as success, so a caller only has to check
                // one path.
                Write("adombridge_ping.txt", "AdomBridge Ping THREW\n" + e);
            }
        }

        private void DoExportStep(DXP.IServerDocumentView view, ref string parameters)
        {
            // Declared outside the try so the catch can still report whether the output file
            // exists after a partial export.
            string outPath = null;
            string report;
            try
            {
                // Request file, not inline parameters: its key=value lines
                // carry PcbDoc, Out and the export options.
                string reqPath = GetParam(parameters, "Req");
                if (string.IsNullOrEmpty(reqPath) || !System.IO.File.Exists(reqPath))
                {
                    Write("adombridge_exportstep.txt",
                        "ERROR: need Req=<path to request file>\n"
                        + "params=" + (parameters ?? "<null>") + "\n");
                    return;
                }
                var req = new System.Collections.Generic.Dictionary<string, string>(
                    StringComparer.OrdinalIgnoreCase);
                // Each line is trimmed, blank lines and # lines are skipped, and the line is split
                // at its first '='. For example, "Out = C:\b.step" gives key Out with value
                // C:\b.step. Lines with no '=' or a leading '=' are ignored, and a repeated key
                // keeps its last value.
                foreach (var raw in System.IO.File.ReadAllLines(reqPath))
                {
                    string ln = raw.Trim();
                    if (ln.Length == 0 || ln.StartsWith("#")) continue;
                    int eq = ln.IndexOf('=');
                    if (eq > 0) req[ln.Substring(0, eq).Trim()] = ln.Substring(eq + 1).Trim();
                }
                // local fn (captures req): TryGetValue, else dflt.
                string G(string k, string dflt = null)
                {
                    string v;
                    return req.TryGetValue(k, out v) ? v : dflt;
                }
                bool B(string k, bool dflt)
                {
                    bool v;
                    // Missing or unparsable values fall back to dflt; bool.TryParse accepts only
                    // true or false in any letter case, so "yes" yields the default.
                    return bool.TryParse(G(k, dflt.ToString()), out v) ? v : dflt;
                }
                string pcbdoc = G("PcbDoc");
                outPath = G("Out");
                if (string.IsNullOrEmpty(pcbdoc) || string.IsNullOrEmpty(outPath))
                {
                    Write("adombridge_exportstep.txt",
                        "ERROR: request file needs PcbDoc= and Out=\n");
                    return;
                }

                // Open the document, then drive the board's real
                // exporter. If this throws, the catch below preserves the
                // exception text.
                var openedDoc = _client.Internal_OpenDocument("PCB", pcbdoc);
                // A null result is not fatal here: the path lookup below still runs, and only the
                // current-board fallback is skipped.
                if (openedDoc != null) _client.ShowDocumentDontFocus(openedDoc);

                var pcbMod = _client.Internal_GetServerModuleByName("PCB")
                    as PCB.IPCB_ServerInterface;
                if (pcbMod == null)
                {
                    Write("adombridge_exportstep.txt",
                        "ERROR: PCB server interface unavailable\n");
                    return;
                }
                // Lookup by path comes first; when it yields null the current board is used only
                // if it is the document just opened, as any other focused board is not the one
                // named by PcbDoc.
                var board = PCB.IPCB_ServerInterfaceHelper.GetPCBBoardByPath(pcbMod, pcbdoc);
                if (board == null && openedDoc != null)
                {
                    var current = PCB.IPCB_ServerInterfaceHelper.GetCurrentPCBBoard(pcbMod);
                    if (current != null && string.Equals(current.FileName, openedDoc.FileName,
                        StringComparison.OrdinalIgnoreCase)) board = current;
                }
                if (board == null)
                {
                    Write("adombridge_exportstep.txt",
                        "ERROR: could not resolve board for " + pcbdoc + "\n");
                    return;
                }

                var exporter = PCB.IPCB_ServerInterfaceHelper.Board3DModelExporter(pcbMod);
                if (exporter == null)
                {
                    Write("adombridge_exportstep.txt",
                        "ERROR: Board3DModelExporter unavailable\n");
                    return;
                }
                // Explicit state for every knob: nothing rides the call-time
                // defaults.
                string holes = G("Holes", "All");
                // Holes=Selected maps to 1, and any other value except None maps to 0; with None,
                // the hole option call is skipped entirely.
                if (!string.Equals(holes, "None", StringComparison.OrdinalIgnoreCase))
                    exporter.SetState_ExportHolesOption(
                        string.Equals(holes, "Selected", StringComparison.OrdinalIgnoreCase) ? 1 : 0);
                // One PadHoles flag drives the mechanical, electrical and free pad-hole options
                // together.
                bool includePadHoles = B("PadHoles", true);
                exporter.SetState_IncludeMechanicalPadHoles(includePadHoles);
                exporter.SetState_IncludeElectricalPadHoles(includePadHoles);
                exporter.SetState_IncludeFreePadHoles(includePadHoles);
                // Matching is case-insensitive: only, all and layer select 1, 4 and 3, and
                // anything else, including the default None, selects 0.
                switch ((G("Copper", "None") ?? "None").ToLowerInvariant())
                {
                    case "only":  exporter.SetState_ExportCopperOption(1); break;
                    case "all":   exporter.SetState_ExportCopperOption(4); break;
                    case "layer": exporter.SetState_ExportCopperOption(3); break;
                    default:      exporter.SetState_ExportCopperOption(0); break;
                }
                // extruded gives 1 and both gives 2; Step or any unrecognised word gives 0.
                switch ((G("Models", "Step") ?? "Step").ToLowerInvariant())
                {
                    case "extruded": exporter.SetState_ExportModelsOption(1); break;
                    case "both":     exporter.SetState_ExportModelsOption(2); break;
                    default:         exporter.SetState_ExportModelsOption(0); break;
                }
                exporter.SetState_ExportComponentOptions(0);
                exporter.SetState_ExportFoldedBoard(B("Folded", false));

                // Deleting first makes the later exists and bytes fields describe this export
                // rather than a leftover file from an earlier run.
                if (System.IO.File.Exists(outPath)) System.IO.File.Delete(outPath);
                PCB.IPCB_Board3DModelExporterHelper.ExportBoard3DModel(
                    exporter, outPath, PCB.TBoard3DModelExportFormat.AP203, board, null);

                var fi = new System.IO.FileInfo(outPath);
                // The report copies the option words as written in the request, not the numeric
                // codes passed to the exporter.
                report = "AdomBridge ExportStep\n"
                    + "utc=" + DateTime.UtcNow.ToString("O") + "\n"
                    + "pcbdoc=" + pcbdoc + "\nout=" + outPath + "\n"
                    + "holes=" + holes + " padHoles=" + includePadHoles
                    + " copper=" + G("Copper", "None") + " models=" + G("Models", "Step") + "\n"
                    + "exists=" + fi.Exists + "\nbytes=" + (fi.Exists ? fi.Length : 0) + "\n";
            }
            catch (Exception e)
            {
                // outPath is still null if the failure came before Out was read, and then no
                // FileInfo is built.
                var fi = string.IsNullOrEmpty(outPath) ? null : new System.IO.FileInfo(outPath);
                report = "AdomBridge ExportStep THREW\noutExists=" + (fi != null && fi.Exists)
                    + "\n" + e.ToString() + "\n";
            }
            // Single write point for the success and exception paths; the early error returns
            // write their own message instead.
            Write("adombridge_exportstep.txt", report);
        }

        // ImportKiCad: list the importer manager's controllers (Mode=List), or
        // import one file through a controller found by name (Mode=Import).
        private void DoImportKiCad(DXP.IServerDocumentView view, ref string parameters)
        {
            var report = new System.Text.StringBuilder();
            try
            {
                // Unlike ExportStep, a missing or nonexistent request file is not an error here:
                // the dictionary stays empty, every key takes its default, and the command just
                // lists controllers.
                var req = new System.Collections.Generic.Dictionary<string, string>(
                    StringComparer.OrdinalIgnoreCase);
                string reqPath = GetParam(parameters, "Req");
                if (!string.IsNullOrEmpty(reqPath) && System.IO.File.Exists(reqPath))
                {
                    foreach (var raw in System.IO.File.ReadAllLines(reqPath))
                    {
                        string ln = raw.Trim();
                        if (ln.Length == 0 || ln.StartsWith("#")) continue;
                        int eq = ln.IndexOf('=');
                        if (eq > 0) req[ln.Substring(0, eq).Trim()] = ln.Substring(eq + 1).Trim();
                    }
                }
                string G(string k, string d = null) { string v; return req.TryGetValue(k, out v) ? v : d; }

                // If the importer server is not running, this lookup does not yield the interface;
                // only then are StartServer and a second lookup tried.
                object imgr = _client.Internal_GetServerModuleByName("ImporterManager");
                report.AppendLine("importerManagerObj=" + (imgr?.GetType().FullName ?? "<null>"));
                var iface = imgr as PCB.IImporterManager_ServerInterface;
                if (iface == null)
                {
                    _client.StartServer("ImporterManager");
                    imgr = _client.Internal_GetServerModuleByName("ImporterManager");
                    iface = imgr as PCB.IImporterManager_ServerInterface;
                    report.AppendLine("afterStartServer=" + (imgr?.GetType().FullName ?? "<null>"));
                }
                if (iface == null)
                {
                    report.AppendLine("ERROR: could not obtain IImporterManager_ServerInterface");
                    Write("adombridge_importkicad.txt", report.ToString());
                    return;
                }

                // The listing runs in every mode, so an Import report also shows which controller
                // names are available.
                int count = iface.Get_ControllerCount();
                report.AppendLine("controllerCount=" + count);
                for (int i = 0; i < count; i++)
                {
                    var c = PCB.IImporterManager_ServerInterfaceHelper.Get_Controller(iface, i);
                    if (c == null) { report.AppendLine("  [" + i + "] <null>"); continue; }
                    // Each getter goes through SafeCall, so a controller that throws or returns
                    // null is marked on its own line and does not stop the listing.
                    report.AppendLine("  [" + i + "] name=" + SafeCall(() => c.Get_Name())
                        + "  desc=" + SafeCall(() => c.Get_Description()));
                    int dk = 0;
                    // If the count getter throws, dk stays 0 and no document kinds are printed for
                    // that controller.
                    try { dk = c.Get_SupportedDocKindCount(); } catch { }
                    for (int j = 0; j < dk; j++)
                        report.AppendLine("        docKind[" + j + "]=" + SafeCall(() => c.Get_SupportedDocKindName(j))
                            + "  (" + SafeCall(() => c.Get_SupportedDocKindDesc(j)) + ")");
                }
                // Any Mode other than Import, including no Mode at all, ends after the listing.
                string mode = G("Mode", "List");
                if (!string.Equals(mode, "Import", StringComparison.OrdinalIgnoreCase))
                { Write("adombridge_importkicad.txt", report.ToString()); return; }

                string file = G("File");
                if (string.IsNullOrEmpty(file) || !System.IO.File.Exists(file))
                {
                    report.AppendLine("ERROR: Mode=Import needs File=<existing path>, got " + (file ?? "<null>"));
                    Write("adombridge_importkicad.txt", report.ToString());
                    return;
                }
                // When the request has no Name key, the fixed default controller name is used.
                var ctrl = PCB.IImporterManager_ServerInterfaceHelper
                    .GetControllerByName(iface, G("Name", "KiCad"));
                if (ctrl == null)
                {
                    report.AppendLine("ERROR: no controller named '" + G("Name", "KiCad") + "' (see list above)");
                    Write("adombridge_importkicad.txt", report.ToString());
                    return;
                }
                report.AppendLine("using controller: " + SafeCall(() => ctrl.Get_Name()));
                // CanImportFile is only reported; ImportFile is attempted whatever it returns.
                report.AppendLine("canImportFile=" + SafeCall(() => ctrl.CanImportFile(file).ToString()));
                report.AppendLine("importing: " + file);
                ctrl.ImportFile(file);
                report.AppendLine("ImportFile returned OK");
            }
            catch (Exception e)
            {
                // Lines gathered before the exception stay in the report above the exception text.
                report.AppendLine("THREW: " + e);
            }
            Write("adombridge_importkicad.txt", report.ToString());
        }
        /// <summary>
        /// A null becomes &lt;null&gt; and an exception becomes its type name, e.g. an
        /// InvalidOperationException gives &lt;threw:InvalidOperationException&gt;, so building a
        /// report line cannot fail here.
        /// </summary>
        private static string SafeCall(Func<string> f)
        { try { return f() ?? "<null>"; } catch (Exception e) { return "<threw:" + e.GetType().Name + ">"; } }

        private static string GetParam(string parameters, string key)
        {
            if (string.IsNullOrEmpty(parameters)) return null;
            // Splits on '|', trims, and matches keys case-insensitively; the first match wins, so
            // "Req=a.txt|req=b.txt" with key Req returns a.txt. A part without '=' or with an
            // empty key is skipped, and a value may itself contain '='.
            foreach (string part in parameters.Split('|'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0 && string.Equals(
                    part.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return part.Substring(eq + 1).Trim();
            }
            return null;
        }

        /// <summary>
        /// Each call overwrites the named report; unlike Log, any IO exception here propagates to
        /// the caller.
        /// </summary>
        private static void Write(string name, string content)
        {
            System.IO.Directory.CreateDirectory(ExchangeDir);
            System.IO.File.WriteAllText(System.IO.Path.Combine(ExchangeDir, name), content);
        }

        // Durable on-disk trace, kept apart from the per-command report files.
        internal static void Log(string line)
        {
            try
            {
                System.IO.Directory.CreateDirectory(ExchangeDir);
                // Each line carries a round-trip ISO 8601 UTC timestamp, and any IO failure is
                // ignored so logging cannot break loading.
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(ExchangeDir, "adombridge_load.log"),
                    DateTime.UtcNow.ToString("O") + "  " + line + "\n");
            }
            catch { }
        }
    }
}
