/*
 * Keeps a list of per-order records in a Storage file. Every add or remove changes the shared
 * in-memory list and then writes the whole list back at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.TalviZa
{
    public interface IStorageItem
    {
        Guid orderId { get; set; }
    }
    public class ListStorage<T> where T : IStorageItem
    {
        private Storage<List<T>> storage;
        public ListStorage(string filename)
        {
            storage = new Storage<List<T>>(filename);
        }

        public void AddData(T item)
        {
            storage.GetData().Add(item);
            storage.Save();
        }

        public void RemoveData(Guid OrderId)
        {
            storage.GetData().RemoveAll((a) => { return a.orderId == OrderId; });
            storage.Save();
        }

        internal T GetData(Guid OrderId)
        {
            // Returns the most recently added match, because AddData allows several records for
            // one order, or default when there is none.
            return storage.GetData().LastOrDefault((a) => { return a.orderId == OrderId; });
        }
        internal List<T> GetAllData()
        {
            return storage.GetData();
        }

        internal void Save()
        {
            storage.Save();
        }

        internal void RemoveAllData()
        {
            storage.RemoveAllData();
        }
    }
}
