// A stand-in for Rhino's document with its object, view and string tables. It holds what the
// host put in; it does no CAD work.
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public sealed class RhinoDoc
    {
        private static uint s_serial;

        public RhinoDoc(string path, UnitSystem units)
        {
            Path = path ?? string.Empty;
            Name = System.IO.Path.GetFileName(Path);
            ModelUnitSystem = units;
            Objects = new ObjectTable(this);
        }

        public static RhinoDoc ActiveDoc { get; set; }

        public static event EventHandler ActiveDocumentChanged;
        public static event EventHandler EndOpenDocument;
        public static event EventHandler NewDocument;
        public static event EventHandler SelectObjects;
        public static event EventHandler DeselectObjects;
        public static event EventHandler DeselectAllObjects;

        public uint RuntimeSerialNumber { get; } = ++s_serial;

        public string Path { get; }

        public string Name { get; }

        public UnitSystem ModelUnitSystem { get; set; }

        public ObjectTable Objects { get; }

        public ViewTable Views { get; } = new ViewTable();

        public StringTable Strings { get; } = new StringTable();

        internal static void RaiseOpened(RhinoDoc doc)
        {
            (string.IsNullOrEmpty(doc.Path) ? NewDocument : EndOpenDocument)?.Invoke(doc, EventArgs.Empty);
            ActiveDocumentChanged?.Invoke(doc, EventArgs.Empty);
        }

        internal void RaiseSelection(bool selected, bool all)
        {
            (all ? DeselectAllObjects : selected ? SelectObjects : DeselectObjects)?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>The document's user text, by section and entry.</summary>
    public sealed class StringTable
    {
        private readonly Dictionary<string, string> _values = new();

        public string GetValue(string section, string entry) =>
            _values.TryGetValue(section + "\\" + entry, out var value) ? value : null;

        public string SetString(string section, string entry, string value)
        {
            _values.TryGetValue(section + "\\" + entry, out var previous);
            _values[section + "\\" + entry] = value;
            return previous;
        }
    }

    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc _doc;
        private readonly List<RhinoObject> _objects = new();

        internal ObjectTable(RhinoDoc doc)
        {
            _doc = doc;
        }

        public T Add<T>(T obj) where T : RhinoObject
        {
            obj.Document = _doc;
            _objects.Add(obj);
            return obj;
        }

        /// <summary>
        /// Both flags are ignored, so selected lights and grips are returned with everything else,
        /// where Rhino leaves them out unless they are asked for.
        /// </summary>
        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) =>
            _objects.Where(o => o.IsSelected(false) > 0).ToArray();

        /// <summary>The objects whose state the settings ask for; hidden wins over locked.</summary>
        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings) =>
            _objects.Where(o => o.IsHidden
                ? settings.HiddenObjects && !settings.VisibleFilter
                : o.IsLocked ? settings.LockedObjects : settings.NormalObjects).ToArray();

        /// <summary>Deselects every object and raises DeselectAllObjects.</summary>
        public int UnselectAll()
        {
            var count = 0;
            foreach (var obj in _objects.Where(o => o.IsSelected(false) > 0))
            {
                obj.SetSelected(false);
                count++;
            }
            _doc.RaiseSelection(false, all: true);
            return count;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => _objects.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ViewTable
    {
        private readonly List<RhinoView> _views = new();

        public RhinoView ActiveView { get; set; }

        public void Add(RhinoView view)
        {
            _views.Add(view);
            ActiveView ??= view;
        }

        public RhinoView[] GetViewList(ViewTypeFilter filter) =>
            _views.Where(v => filter.HasFlag(v is RhinoPageView ? ViewTypeFilter.Page : ViewTypeFilter.Model)).ToArray();
    }
}
