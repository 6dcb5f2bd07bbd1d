using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.ZennoRa.Extensions;
using Resto.Front.Api.ZennoRa.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Resto.Front.Api.ZennoRa
{
    /// <summary>
    /// Holds one T loaded from a JSON file in the plugin data directory; the whole object is
    /// rewritten on every Save.
    /// </summary>
    public class Storage<T> where T: class, new()
    {
        private string filename;
        private T data;
        private readonly PluginLogger _logger = new PluginLogger($"Storage<{typeof(T).Name}>");

        private object lock_obj = new object();

        public Storage(string filename)
        {
            this.filename = filename;
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);
            try
            {
                if(!File.Exists(path))
                {
                    data = new T();
                }
                else
                {
                    // A file holding just null deserializes to null, so it is replaced with an
                    // empty T.
                    data = JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
                    if (data == null)
                        data = new T();
                }
            }
            catch(Exception ex)
            {
                // An unreadable or unparsable file falls back to an empty T, and the Save below
                // then overwrites the file with it.
                _logger.Error($"Error opening storage file: {ex}");
                data = new T();
            }
            // Writes at once so the file exists from construction on.
            Save();
        }


        public void Save()
        {
            // Keeps concurrent Save calls from writing the file at the same time.
            lock(lock_obj)
            {
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename),
                    JsonConvert.SerializeObject(data));
            }
        }

        public void RemoveAllData()
        {
            data = new T();
            Save();
        }

        /// <summary>
        /// Returns the live object. Edits reach disk only on the next Save.
        /// </summary>
        public T GetData()
        {
            return data;
        }
    }

    public class ListStorage<T> where T: IStorageItem
    {
        private Storage<List<T>> storage;
        private readonly PluginLogger logger = new PluginLogger($"ListStorage<{typeof(T).Name}>");

        public ListStorage(string filename)
        {
            storage = new Storage<List<T>>(filename);
        }

        /// <summary>
        /// Appends even if an item for the same order already exists. Readers take the last one.
        /// </summary>
        public void AddData(T item, bool sync = true)
        {

            storage.GetData().Add(item);
            Save();
            if (sync)
            {
                Sync(item.orderId);
            }
        }

        public void RemoveData(Guid OrderId)
        {
            storage.GetData().RemoveAll(a => a.orderId == OrderId);
            Save();
        }

        internal T GetData(Guid OrderId)
        {
            // LastOrDefault makes the most recently added item win when an order has several
            // entries.
            return storage.GetData().LastOrDefault(a => a.orderId == OrderId);
        }

        internal List<T> GetAllData()
        {
            return storage.GetData();
        }

        /// <summary>
        /// Runs in the background and returns at once. The item is read when the task runs, and a
        /// failure on one terminal is ignored so the rest still get it.
        /// </summary>
        public void Sync(Guid orderId)
        {
            Task.Run(() =>
            {
                var terminals = PluginContext.Operations.GetTerminals();
                var item = GetData(orderId);
                if (item == null)
                    return;
                foreach (var terminal in terminals.Where(a => a.Id != PluginContext.Operations.GetHostTerminal()?.Id))
                {
                    try
                    {
                        var result = PluginContext.Operations.CallExternalOperation<string, string>(
                                        21016318,
                                        "Resto.Front.Api.ZennoRa",
                                        "Sync", JsonConvert.SerializeObject(item), terminal);
                    }
                    catch(Exception)
                    {
                    }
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
