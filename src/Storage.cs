/*
 * Keeps one JSON-serialized object per file in the plugin data storage directory, and offers a
 * list form of it whose items carry an optional order id. Storage<T> loads the file once on
 * construction and holds the object in memory. It rewrites the whole file on every Save, and
 * GetData hands out the live in-memory instance rather than a copy. ListStorage<T> changes that
 * shared list, saves it, and can push the latest item for an order to every other terminal on a
 * background task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.IO;
using Resto.Front.Api.ZennoRa.Models;
using Resto.Front.Api.ZennoRa.Logger;

namespace Resto.Front.Api.ZennoRa
{
    public class Storage<T> where T : class, new()
    {
        private string filename;

        private T data;

        private readonly PluginLogger _logger = new PluginLogger($"Storage<{typeof(T).Name}>");

        private object lock_obj = new object();

        /// <summary>
        /// A missing file, JSON that deserializes to null (for example the literal null) or any
        /// read or parse exception all fall back to an empty new T.
        /// </summary>
        public Storage(string filename)
        {
            this.filename = filename;
            var filePath = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);
            try
            {
                if (!File.Exists(filePath))
                {
                    data = new T();
                }
                else
                {
                    data = JsonConvert.DeserializeObject<T>(File.ReadAllText(filePath));
                    if (data == null)
                    {
                        data = new T();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Error opening storage file: " + filePath, ex);
                data = new T();
            }
            // Runs outside the try, so the file always exists after construction and an I/O
            // failure here propagates out of the constructor; an unreadable file is overwritten at
            // this point with the empty object.
            Save();
        }

        public void Save()
        {
            // The lock serializes file writes only; the object returned by GetData is shared and
            // changed without it.
            lock (lock_obj)
            {
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename), JsonConvert.SerializeObject(data));
            }
        }

        public void RemoveAllData()
        {
            data = new T();
            Save();
        }

        public T GetData()
        {
            return data;
        }
    }

    public class ListStorage<T> where T : Models.IStorageItem
    {
        private Storage<List<T>> storage;

        private readonly PluginLogger logger = new PluginLogger($"ListStorage<{typeof(T).Name}>");

        public ListStorage(string filename)
        {
            storage = new Storage<List<T>>(filename);
        }

        /// <summary>
        /// Appends to the live list and persists the whole file before syncing; items with no
        /// OrderId are stored but never sent to other terminals.
        /// </summary>
        public void AddData(T item, bool sync = true)
        {
            var data = storage.GetData();
            data.Add(item);
            Save();
            if (sync && item.OrderId.HasValue)
            {
                Sync(item.OrderId.Value);
            }
        }

        public void RemoveData(Guid orderId)
        {
            var data = storage.GetData();
            // Removes every item with this order id, not just one; items whose OrderId is null
            // never match.
            data.RemoveAll(a => a.OrderId == orderId);
            Save();
        }

        internal T GetData(Guid orderId)
        {
            var data = storage.GetData();
            // LastOrDefault returns the most recently appended item when several share an order
            // id, and null when none does.
            return data.LastOrDefault(a => a.OrderId == orderId);
        }

        internal List<T> GetAllData()
        {
            return storage.GetData();
        }

        public void Sync(Guid orderId)
        {
            // Fire-and-forget: the caller returns at once and the item is looked up only when the
            // task runs, so it sends whatever is stored at that moment; exceptions outside the
            // per-terminal try are not seen by the caller.
            System.Threading.Tasks.Task.Run(() =>
            {
                var terminals = PluginContext.Operations.GetTerminals();
                var data = GetData(orderId);
                if (data == null)
                {
                    return;
                }
                // With no host terminal every terminal is targeted; otherwise the host is skipped.
                // Example: four terminals including the host give cnt 3.
                var hostTerminalId = PluginContext.Operations.GetHostTerminal()?.Id;
                int cnt = 0;
                int errcnt = 0;
                string lastError = null;
                foreach (var terminal in terminals.Where(a => hostTerminalId == null || a.Id != hostTerminalId.Value))
                {
                    cnt++;
                    try
                    {
                        var request = JsonConvert.SerializeObject(data);
                        // Each remaining terminal receives the item as JSON through the external
                        // operation named Sync.
                        PluginContext.Operations.CallExternalOperation<string, string>(21016318, "Resto.Front.Api.ZennoRa", "Sync", request, terminal);
                    }
                    catch (Exception ex)
                    {
                        lastError = ex.GetType().Name;
                        errcnt++;
                    }
                }
                // Failures are only counted and logged once with the last exception type, with no
                // retry. Example: one failure out of three terminals logs "Data sync errors: 1 of
                // 3 terminals".
                if (errcnt > 0)
                {
                    logger.Warn($"Data sync errors: {errcnt} of {cnt} terminals. Last error: {lastError}");
                }
            });
        }

        public void Save()
        {
            storage.Save();
        }

        public void SaveAndSync(Guid orderId)
        {
            Save();
            Sync(orderId);
        }

        internal void RemoveAllData()
        {
            storage.RemoveAllData();
        }
    }
}
