// Stand-in for the PCB design host's PCB SDK and its PCB and importer manager servers, written from
// the callers in src/Class1.cs. Boards are the open PCB documents of the stand-in client; the 3D
// exporter writes a STEP file with an empty DATA section whose header holds the board and options.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PCB
{
    public enum TBoard3DModelExportFormat
    {
        AP203
    }

    public interface IPCB_Board
    {
        string FileName { get; }
    }

    public interface IPCB_Board3DModelExporter
    {
        void SetState_ExportHolesOption(int value);
        void SetState_IncludeMechanicalPadHoles(bool value);
        void SetState_IncludeElectricalPadHoles(bool value);
        void SetState_IncludeFreePadHoles(bool value);
        void SetState_ExportCopperOption(int value);
        void SetState_ExportModelsOption(int value);
        void SetState_ExportComponentOptions(int value);
        void SetState_ExportFoldedBoard(bool value);
        void ExportBoard3DModel(string path, TBoard3DModelExportFormat format, IPCB_Board board,
            object options);
    }

    public interface IPCB_ServerInterface
    {
        IPCB_Board GetPCBBoardByPath(string path);
        IPCB_Board GetCurrentPCBBoard();
        IPCB_Board3DModelExporter Board3DModelExporter();
    }

    public interface IImportController
    {
        string Get_Name();
        string Get_Description();
        int Get_SupportedDocKindCount();
        string Get_SupportedDocKindName(int index);
        string Get_SupportedDocKindDesc(int index);
        bool CanImportFile(string file);
        void ImportFile(string file);
    }

    public interface IImporterManager_ServerInterface
    {
        int Get_ControllerCount();
        IImportController Get_Controller(int index);
        IImportController GetControllerByName(string name);
    }

    public static class IPCB_ServerInterfaceHelper
    {
        public static IPCB_Board GetPCBBoardByPath(IPCB_ServerInterface server, string path)
        {
            return server.GetPCBBoardByPath(path);
        }

        public static IPCB_Board GetCurrentPCBBoard(IPCB_ServerInterface server)
        {
            return server.GetCurrentPCBBoard();
        }

        public static IPCB_Board3DModelExporter Board3DModelExporter(IPCB_ServerInterface server)
        {
            return server.Board3DModelExporter();
        }
    }

    public static class IPCB_Board3DModelExporterHelper
    {
        public static void ExportBoard3DModel(IPCB_Board3DModelExporter exporter, string path,
            TBoard3DModelExportFormat format, IPCB_Board board, object options)
        {
            exporter.ExportBoard3DModel(path, format, board, options);
        }
    }

    public static class IImporterManager_ServerInterfaceHelper
    {
        public static IImportController Get_Controller(IImporterManager_ServerInterface manager, int index)
        {
            return manager.Get_Controller(index);
        }

        public static IImportController GetControllerByName(IImporterManager_ServerInterface manager,
            string name)
        {
            return manager.GetControllerByName(name);
        }
    }

    public class Board : IPCB_Board
    {
        public Board(string fileName)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }

    public class PCBServer : IPCB_ServerInterface
    {
        private readonly DXP.Client _client;

        public PCBServer(DXP.Client client)
        {
            _client = client;
        }

        public IPCB_Board GetPCBBoardByPath(string path)
        {
            string full = Path.GetFullPath(path);
            var document = _client.Documents.FirstOrDefault(d => d.Kind == "PCB" && d.FileName == full);
            return document == null ? null : new Board(document.FileName);
        }

        public IPCB_Board GetCurrentPCBBoard()
        {
            var document = _client.CurrentDocument;
            return document != null && document.Kind == "PCB" ? new Board(document.FileName) : null;
        }

        public IPCB_Board3DModelExporter Board3DModelExporter()
        {
            return new Board3DModelExporter();
        }
    }

    public class Board3DModelExporter : IPCB_Board3DModelExporter
    {
        // Listed in this order in the STEP header; an option never set is written as unset.
        private static readonly string[] Options =
        {
            "holes", "mechanicalPadHoles", "electricalPadHoles", "freePadHoles", "copper", "models",
            "componentOptions", "foldedBoard"
        };
        private readonly Dictionary<string, object> _state = new Dictionary<string, object>();

        public void SetState_ExportHolesOption(int value) { _state["holes"] = value; }
        public void SetState_IncludeMechanicalPadHoles(bool value) { _state["mechanicalPadHoles"] = value; }
        public void SetState_IncludeElectricalPadHoles(bool value) { _state["electricalPadHoles"] = value; }
        public void SetState_IncludeFreePadHoles(bool value) { _state["freePadHoles"] = value; }
        public void SetState_ExportCopperOption(int value) { _state["copper"] = value; }
        public void SetState_ExportModelsOption(int value) { _state["models"] = value; }
        public void SetState_ExportComponentOptions(int value) { _state["componentOptions"] = value; }
        public void SetState_ExportFoldedBoard(bool value) { _state["foldedBoard"] = value; }

        // AP203 is the one format: its schema is CONFIG_CONTROL_DESIGN.
        public void ExportBoard3DModel(string path, TBoard3DModelExportFormat format, IPCB_Board board,
            object options)
        {
            // Unlike the host's exporter, which writes the board's 3D geometry, this stub writes
            // only a STEP header naming the board and the option values set so far, with an empty
            // DATA section, and it ignores the format and options arguments.
            var description = new List<string> { "board=" + board.FileName };
            foreach (string name in Options)
            {
                object value;
                description.Add(name + "=" + (_state.TryGetValue(name, out value) ? value : "unset"));
            }
            File.WriteAllText(path, "ISO-10303-21;\nHEADER;\n"
                + "FILE_DESCRIPTION((" + string.Join(",", description.Select(Text)) + "),'2;1');\n"
                + "FILE_NAME(" + Text(Path.GetFileName(path)) + ","
                + Text(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss")) + ",(''),(''),'','','');\n"
                + "FILE_SCHEMA(('CONFIG_CONTROL_DESIGN'));\nENDSEC;\nDATA;\nENDSEC;\nEND-ISO-10303-21;\n");
        }

        // A STEP string doubles its apostrophes and backslashes.
        private static string Text(string s)
        {
            return "'" + s.Replace("\\", "\\\\").Replace("'", "''") + "'";
        }
    }

    public class ImporterManager : IImporterManager_ServerInterface
    {
        private readonly List<Importer> _controllers;

        public ImporterManager(DXP.IClient client)
        {
            // The stub's controller list is fixed to these two importers, where the host lists the
            // importers it has installed; Get_Controller indexes follow this order.
            _controllers = new List<Importer>
            {
                new Importer(client, "KiCad", "KiCad boards and schematics",
                    new DocKind("KiCad PCB", "KiCad board", ".kicad_pcb", "PCB"),
                    new DocKind("KiCad Schematic", "KiCad schematic", ".kicad_sch", "SCH")),
                new Importer(client, "Gerber", "Gerber fabrication files",
                    new DocKind("Gerber", "Gerber RS-274X", ".gbr", "CAM"))
            };
        }

        public int Get_ControllerCount()
        {
            return _controllers.Count;
        }

        public IImportController Get_Controller(int index)
        {
            return _controllers[index];
        }

        public IImportController GetControllerByName(string name)
        {
            return _controllers.Find(c => c.Get_Name() == name);
        }
    }

    // A document kind an importer reads: the file extension, and the host document kind it opens as.
    public class DocKind
    {
        public DocKind(string name, string description, string extension, string documentKind)
        {
            Name = name;
            Description = description;
            Extension = extension;
            DocumentKind = documentKind;
        }

        public string Name { get; }
        public string Description { get; }
        public string Extension { get; }
        public string DocumentKind { get; }
    }

    public class Importer : IImportController
    {
        private readonly DXP.IClient _client;
        private readonly string _name;
        private readonly string _description;
        private readonly DocKind[] _kinds;

        public Importer(DXP.IClient client, string name, string description, params DocKind[] kinds)
        {
            _client = client;
            _name = name;
            _description = description;
            _kinds = kinds;
        }

        public string Get_Name() { return _name; }
        public string Get_Description() { return _description; }
        public int Get_SupportedDocKindCount() { return _kinds.Length; }
        public string Get_SupportedDocKindName(int index) { return _kinds[index].Name; }
        public string Get_SupportedDocKindDesc(int index) { return _kinds[index].Description; }

        public bool CanImportFile(string file)
        {
            return KindOf(file) != null;
        }

        // The file is opened in the client as a document of the kind its extension maps to.
        public void ImportFile(string file)
        {
            // Importing here only opens the file as a document of the mapped kind and never reads
            // its contents, unlike a host importer, which converts the file.
            var kind = KindOf(file);
            if (kind == null) throw new NotSupportedException(_name + " cannot import " + file);
            if (_client.Internal_OpenDocument(kind.DocumentKind, file) == null)
                throw new FileNotFoundException(_name + " found no file to import", file);
        }

        private DocKind KindOf(string file)
        {
            return _kinds.FirstOrDefault(k => string.Equals(Path.GetExtension(file), k.Extension,
                StringComparison.OrdinalIgnoreCase));
        }
    }
}
