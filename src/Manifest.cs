/*
 * Describes a release as JSON: application name, version, phase, schema version and a file list.
 * Each Datei carries a relative path, a version, two SHA-256 values and a source flag. write
 * serialises the whole manifest, indented, into Stuff.tempPath. Each Datei resolves its path
 * against the release folder, the include folder, or the temp folder.
 */
using System.Text.Json;

namespace DravoTix
{
    public sealed class Manifest
    {
        public const string dateiName = "Manifest.json";
        public string appName { get; set; } = "";
        public string appVersion { get; set; } = "";
        public ReleasePhase phase { get; set; }

        public int manifestVersion { get; set; } = 1;

        public List<Datei> files { get; set; } = new List<Datei>();


        string _toJson()
        {
            return JsonSerializer.Serialize(this, new JsonSerializerOptions
            {
                WriteIndented = true
            });
        }

        public void write()
        {
            File.WriteAllText(Path.Combine(Stuff.tempPath, Manifest.dateiName), _toJson());
        }
    }

    public sealed class Datei
    {
        public string path { get; set; } = "";
        public int version { get; set; }

        public string sha256 { get; set; } = "";
        public string sha256Unsigniert { get; set; } = "";
        public int herkunft { get; set; } = 0; //0=release; 1=include
        /// <summary>
        /// This is a public field, not a property, so System.Text.Json leaves it out of the JSON by
        /// default.
        /// </summary>
        public bool upload = true;

        public string getFullPath()
        {
            // herkunft 0 resolves under releasePath; any other value resolves under includePath.
            return Path.Combine(herkunft == 0 ? Stuff.releasePath : Stuff.includePath, path);
        }

        public string getFullTempPath()
        {
            return Path.Combine(Stuff.tempPath, path);
        }

        public bool needSign()
        {
            // The extension is lower-cased before the lookup, so .DLL matches .dll.
            return Stuff.signDateiendungen.Contains(Path.GetExtension(path).ToLower());
        }

        public Datei()
        {

        }

        public Datei(string path, int version, string sha256, string sha256Unsigniert, int herkunft)
        {
            this.path = path;
            this.version = version;
            this.sha256 = sha256;
            this.sha256Unsigniert = sha256Unsigniert;
            this.herkunft = herkunft;
        }
    }

}
