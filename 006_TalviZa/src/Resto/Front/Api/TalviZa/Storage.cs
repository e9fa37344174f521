/*
 * Keeps one T in memory, mirrored to a JSON file in the plugin data directory. The constructor
 * loads the file, or uses a new T if the file is missing or reads as null, and saves at once so
 * the file exists. GetData returns the live object, which callers change before calling Save.
 */
using System.IO;

namespace Resto.Front.Api.TalviZa
{
    public class Storage<T> where T : class, new()
    {
        private string filename;
        private T data;
        private object lock_obj = new object();
        public Storage(string filename)
        {
            this.filename = filename;
            var path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename);
            if (!File.Exists(path))
            {
                data = new T();
            }
            else
            {
                data = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
                if (data == null)
                    data = new T();
            }
            Save();
        }

        public void Save()
        {
            lock (lock_obj)
            {
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), filename), Newtonsoft.Json.JsonConvert.SerializeObject(data));
            }
        }

        public void RemoveAllData()
        {
            // After this, references returned by earlier GetData calls no longer reach the stored
            // object.
            data = new T();
            Save();
        }

        public T GetData()
        {
            return data;
        }
    }
}
