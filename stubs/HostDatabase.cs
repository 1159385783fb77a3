// Stand-in for the host CAD program's drawing database API. A database holds in memory what the
// plug-in walks (block table records with their xref status and block references, the xref graph,
// raster image definitions, named dictionaries, file name and GUIDs); the attach methods at the end
// build them, as the host does when a drawing references other files.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();
        public string MachineRegistryProductRootKey => @"Software\CadHost\R1.0\CadHost-1:409";
    }

    public enum OpenMode { ForRead = 0 }

    public enum XrefStatus { NotAnXref, Resolved, Unloaded, Unreferenced, FileNotFound, Unresolved }

    public enum DwgVersion
    {
        MC0To0 = 0, AC1009 = 16, AC1012 = 19, AC1014 = 21, AC1015 = 23, AC1800 = 25,
        AC1021 = 27, AC1024 = 29, AC1027 = 31, AC1032 = 33, Current = AC1032
    }

    public struct ObjectId
    {
        internal ObjectId(DBObject target) { Target = target; }
        internal DBObject Target { get; }
        public bool IsNull => Target == null;
        public static ObjectId Null => default;
    }

    public class ObjectIdCollection : List<ObjectId>
    {
    }

    public class DBObject : IDisposable
    {
        public ObjectId ObjectId => new ObjectId(this);
        /// <summary>
        /// Disposing does nothing in this stub. In AutoCAD, disposing a DBObject closes or releases
        /// the opened object.
        /// </summary>
        public void Dispose() { }
    }

    public class Transaction : IDisposable
    {
        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            return id.Target ?? throw new Runtime.Exception(ErrorStatus.NullObjectId);
        }

        /// <summary>
        /// Disposing does nothing here. In AutoCAD, disposing a transaction that was not committed
        /// aborts it.
        /// </summary>
        public void Dispose() { }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    public class BlockTable : DBObject, IEnumerable<ObjectId>
    {
        internal List<BlockTableRecord> Records { get; } = new() { new BlockTableRecord() };
        public IEnumerator<ObjectId> GetEnumerator() => Records.Select(r => r.ObjectId).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BlockTableRecord : DBObject
    {
        internal Database XrefDatabase { get; set; }
        internal ObjectIdCollection References { get; } = new();

        public XrefStatus XrefStatus { get; internal set; } = XrefStatus.NotAnXref;

        /// <summary>
        /// Only a resolved xref has a database.
        /// </summary>
        public Database GetXrefDatabase(bool includeUnresolved) => XrefStatus == XrefStatus.Resolved ? XrefDatabase : null;

        /// <summary>
        /// Both flags are ignored in this stub, which always returns every reference AttachXref
        /// added. AutoCAD honours directOnly and forceValidity.
        /// </summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity) => References;
    }

    public class BlockReference : DBObject
    {
    }

    public class DBDictionaryEntry
    {
        internal DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public class DBDictionary : DBObject
    {
        private readonly List<DBDictionaryEntry> _entries = new();

        public bool Contains(string entryName) => _entries.Any(e => string.Equals(e.Key, entryName, StringComparison.OrdinalIgnoreCase));

        public ObjectId GetAt(string entryName)
        {
            var entry = _entries.FirstOrDefault(e => string.Equals(e.Key, entryName, StringComparison.OrdinalIgnoreCase));
            return entry?.Value ?? throw new Runtime.Exception(ErrorStatus.InvalidInput);
        }

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            _entries.RemoveAll(e => string.Equals(e.Key, searchKey, StringComparison.OrdinalIgnoreCase));
            _entries.Add(new DBDictionaryEntry(searchKey, newValue.ObjectId));
            return newValue.ObjectId;
        }

        public DbDictionaryEnumerator GetEnumerator() => new DbDictionaryEnumerator(_entries.ToList());
    }

    public class DbDictionaryEnumerator : IEnumerator<DBDictionaryEntry>
    {
        private readonly List<DBDictionaryEntry> _entries;
        private int _index = -1;

        internal DbDictionaryEnumerator(List<DBDictionaryEntry> entries) { _entries = entries; }

        public DBDictionaryEntry Current => _entries[_index];
        object IEnumerator.Current => Current;
        public ObjectId Value => Current.Value;
        public bool MoveNext() => ++_index < _entries.Count;
        public void Reset() => _index = -1;
        public void Dispose() { }
    }

    public class RasterImageDef : DBObject
    {
        public const string ImageDictionaryName = "ACAD_IMAGE_DICT";

        public string ActiveFileName { get; set; }
        public bool IsEmbedded { get; set; }
        public bool IsLoaded { get; set; } = true;

        public static ObjectId GetImageDictionary(Database database)
        {
            return database.NamedObjects.Contains(ImageDictionaryName) ? database.NamedObjects.GetAt(ImageDictionaryName) : ObjectId.Null;
        }
    }

    public class XrefGraphNode
    {
        internal XrefGraphNode(Database database, ObjectId blockTableRecordId)
        {
            Database = database;
            BlockTableRecordId = blockTableRecordId;
        }

        public Database Database { get; }
        public ObjectId BlockTableRecordId { get; }
    }

    public class XrefGraph
    {
        private readonly List<XrefGraphNode> _nodes;
        internal XrefGraph(List<XrefGraphNode> nodes) { _nodes = nodes; }
        public int NumNodes => _nodes.Count;
        public XrefGraphNode GetXrefNode(int index) => _nodes[index];
    }

    public class Database
    {
        private readonly BlockTable _blockTable = new();

        public Database(string fileName)
        {
            Filename = fileName;
        }

        public string Filename { get; internal set; }
        /// <summary>
        /// These GUIDs are generated fresh for each Database instance in this stub. AutoCAD reads
        /// them from the drawing file and keeps them across opens.
        /// </summary>
        public string FingerprintGuid { get; } = Guid.NewGuid().ToString("B").ToUpperInvariant();
        public string VersionGuid { get; } = Guid.NewGuid().ToString("B").ToUpperInvariant();
        /// <summary>
        /// This is always Current in this stub, while AutoCAD reports the version the drawing file
        /// was saved in.
        /// </summary>
        public DwgVersion OriginalFileVersion => DwgVersion.Current;
        public TransactionManager TransactionManager { get; } = new TransactionManager();
        public ObjectId BlockTableId => _blockTable.ObjectId;
        public ObjectId NamedObjectsDictionaryId => NamedObjects.ObjectId;
        internal DBDictionary NamedObjects { get; } = new DBDictionary();

        /// <summary>
        /// The host drawing itself is the first node and has no block table record.
        /// </summary>
        public XrefGraph GetHostDwgXrefGraph(bool includeGhosts)
        {
            // includeGhosts is ignored, and only this database's own xrefs become nodes. AutoCAD's
            // host graph also holds the nested xrefs of the referenced drawings.
            var nodes = new List<XrefGraphNode> { new XrefGraphNode(this, ObjectId.Null) };
            nodes.AddRange(_blockTable.Records.Where(r => r.XrefStatus != XrefStatus.NotAnXref)
                .Select(r => new XrefGraphNode(r.XrefDatabase, r.ObjectId)));
            return new XrefGraph(nodes);
        }

        /// <summary>
        /// Attaches the drawing at the xref database's file name as an external reference with the
        /// given status, placed referenceCount times.
        /// </summary>
        public BlockTableRecord AttachXref(Database xref, XrefStatus status, int referenceCount)
        {
            var record = new BlockTableRecord { XrefDatabase = xref, XrefStatus = status };
            for (int i = 0; i < referenceCount; i++)
                record.References.Add(new BlockReference().ObjectId);
            _blockTable.Records.Add(record);
            return record;
        }

        /// <summary>
        /// Attaches a raster image through the image dictionary.
        /// </summary>
        public RasterImageDef AttachImage(string fileName, bool embedded, bool loaded)
        {
            if (!NamedObjects.Contains(RasterImageDef.ImageDictionaryName))
                NamedObjects.SetAt(RasterImageDef.ImageDictionaryName, new DBDictionary());
            var images = (DBDictionary)NamedObjects.GetAt(RasterImageDef.ImageDictionaryName).Target;
            var definition = new RasterImageDef { ActiveFileName = fileName, IsEmbedded = embedded, IsLoaded = loaded };
            images.SetAt(fileName, definition);
            return definition;
        }
    }
}
