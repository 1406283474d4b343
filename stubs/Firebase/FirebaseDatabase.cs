// Stand-in for Firebase's Realtime Database: one JSON document kept in a file in the working
// directory. A reference is a path of child keys; setting a value replaces what is at that
// path, creating the objects above it. Writes happen one at a time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Firebase.Database
{
    public class FirebaseDatabase
    {
        public static string FilePath = "database.json";

        public static FirebaseDatabase DefaultInstance { get; } = new FirebaseDatabase();

        public DatabaseReference RootReference { get; } = new DatabaseReference(new string[0]);
    }

    public class DatabaseReference
    {
        private static readonly object WriteLock = new object();

        private readonly string[] path;

        internal DatabaseReference(string[] path)
        {
            this.path = path;
        }

        public DatabaseReference Child(string pathString)
        {
            var childPath = new List<string>(path) { pathString };
            return new DatabaseReference(childPath.ToArray());
        }

        public Task SetRawJsonValueAsync(string jsonValue)
        {
            try
            {
                JToken value = JToken.Parse(jsonValue);
                lock (WriteLock)
                {
                    string file = FirebaseDatabase.FilePath;
                    JToken root = File.Exists(file) ? JToken.Parse(File.ReadAllText(file)) : null;
                    File.WriteAllText(file, Replace(root, 0, value).ToString(Formatting.Indented));
                }
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
        }

        // Returns node with the value at path[depth..] replaced, making objects where needed.
        private JToken Replace(JToken node, int depth, JToken value)
        {
            if (depth == path.Length)
            {
                return value;
            }
            JObject obj = node as JObject ?? new JObject();
            obj[path[depth]] = Replace(obj[path[depth]], depth + 1, value);
            return obj;
        }
    }
}
