/*
 * Reads key=value lines from a file into a dictionary, either reloading on every get or loading
 * once at construction.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ZaldaLor.Synchronizer.Utils
{
    public class PropertyFileReader
    {
        private readonly string fileName;
        private readonly bool loadFileEveryTime;
        private IDictionary<string, string> props;

        public PropertyFileReader(string fileName, bool loadFileEveryTime = true) {
            this.fileName = fileName;
            this.loadFileEveryTime = loadFileEveryTime;
            if(!loadFileEveryTime)
            {
                // The file is loaded once here, so later edits to it are not seen.
                props = load();
            }
        }

        public string get(string propertyName)
        {
            if (loadFileEveryTime)
            {
                props = load();
            }
            
            // A key absent from the file returns null.
            return !props.ContainsKey(propertyName) ? null : props[propertyName];
        }

        private IDictionary<string, string> load()
        {
            // Each line splits at its first '=': "url=a=b" gives key "url" and value "a=b", and a
            // line without '=' maps to "". A missing file yields an empty map, and a repeated key
            // makes ToDictionary throw.
            return File.Exists(fileName)
                ? File.ReadAllLines(fileName).ToDictionary(row => row.Split('=')[0], row => string.Join("=", row.Split('=').Skip(1).ToArray()))
                : new Dictionary<string, string>();
        }
    }
}
