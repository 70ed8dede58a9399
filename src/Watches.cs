/*
 * Keeps debugger watch entries in a dictionary keyed by integer id, each with a type, a parent id
 * and a raw name that may end with a bracketed data type. Entries with parent -1 are the top level
 * of each type and appear in Globals, Locals and UserWatches, while GetWatchChildren walks down by
 * parent id. Adds and clears lock the dictionary; reads do not.
 */
using System.Collections.Generic;
using System.Linq;

namespace UcDebuggerPipes {
    internal struct WatchData
    {
        public int _id;
        public int _parent;
        public WatchType _type;
        public string _name;
        public string _data;

        public string Name
        {
            get
            {
                // Strips a trailing bracketed type, so "count (int)" gives "count " and then
                // "count" after Trim.
                if (_name.EndsWith(")") && _name.Contains('('))
                {
                    return _name.Substring(0, _name.LastIndexOf('(')).Trim();
                }

                return _name;
            }
        }

        public string LocalDataType
        {
            get
            {
                if (_name.EndsWith(")"))
                {
                    var start = _name.LastIndexOf("(");
                    // With no '(' start is -1 and the empty string is returned.
                    if (start >= 0 && start < _name.Length - 1)
                    {
                        // For "count (int)" the length is 11 and start is 6, so Substring(7, 3)
                        // gives "int".
                        return _name.Substring(start + 1, _name.Length - start - 2).Trim();
                    }
                }

                return string.Empty;
            }
        }
    }

    public class Watches
    {
        private Dictionary<int, WatchData> _watches;

        private int _nextId;

        public Watches()
        {
            _watches = new Dictionary<int, WatchData>();
            _nextId = 1;
        }

        internal IEnumerable<WatchData> Globals
        {
            get { return GetWatches(WatchType.Global); }
        }

        internal IEnumerable<WatchData> Locals
        {
            get { return GetWatches(WatchType.Local); }
        }

        internal IEnumerable<WatchData> UserWatches
        {
            get { return GetWatches(WatchType.User); }
        }

        internal WatchData? GetWatch(int id)
        {
            WatchData watch;
            if (_watches.TryGetValue(id, out watch))
            {
                return watch;
            }

            return null;
        }

        internal IEnumerable<WatchData> GetWatchChildren(int id)
        {
            return _watches.Values.Where(watch => watch._parent == id);
        }

        internal int AddWatch(WatchType type, int parentIndex, string objectName, string data)
        {
            // Locked like the clears, which reset _nextId, so an add never meets a clear halfway.
            lock (_watches)
            {
                // Increment runs before the value is used, so after a reset to 1 the first id
                // handed out is 2.
                var index = System.Threading.Interlocked.Increment(ref _nextId);
                // Dictionary.Add throws on a duplicate key; ids stay unique because _nextId only
                // rises, except when it is reset with the dictionary empty.
                _watches.Add(index, new WatchData { _id = index, _parent = parentIndex, _type = type, _name = objectName, _data = data });
                return index;
            }
        }

        internal void ClearWatches()
        {
            lock (_watches)
            {
                _watches.Clear();
                _nextId = 1;
            }
        }

        internal void ClearWatches(WatchType watchType)
        {
            lock (_watches)
            {
                var ids = _watches.Values.Where(data => data._type == watchType).Select(data => data._id);
                // ToArray takes the ids first, because removing entries while still enumerating
                // Values would throw.
                foreach (var id in ids.ToArray())
                {
                    _watches.Remove(id);
                }

                // The counter is reset only when nothing remains, so new ids cannot collide with
                // surviving entries of other types.
                if (_watches.Count == 0)
                {
                    _nextId = 1;
                }
            }
        }

        internal void LockList(WatchType watchType)
        {
        }

        internal void UnlockList(WatchType watchType)
        {
        }

        private IEnumerable<WatchData> GetWatches(WatchType watchType)
        {
            return _watches.Values.Where(watch => watch._type == watchType).Where(watch => watch._parent == -1);
        }
    }
}
