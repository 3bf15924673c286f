/*
 * Loads recording settings from a JSON file when constructed: frame rate, batch length, remote
 * server login details, the local root folder, the zip compression level, daily recording hours
 * and two flags. An unknown compression name, or a root directory that does not exist at load
 * time, raises IOException, so a constructed Config holds one of three known levels.
 */
using Newtonsoft.Json.Linq;
using System.IO;

using Ionic.Zlib;

namespace KinectDepthRecordSystem
{
    class Config
    {
        public int FPS { private set; get; }
        public int SaveIntervalSecond { private set; get; }

        public string ServerId { private set; get; }
        public string ServerIp { private set; get; }
        public string ServerRootDirectory;
        public string ServerPassKeyPath;

        public string RootDirectory { private set; get; }
        public CompressionLevel ComplessLevel { private set; get; }

        public int StartHour { private set; get; }
        public int EndHour { private set; get; }

        public bool IsRemoveSendedFile { private set; get; }
        public bool IsDebug { private set; get; }

        public Config(string conf_path)
        {
            StreamReader sr = new StreamReader(conf_path);
            string source = sr.ReadToEnd();
            sr.Close();
            JObject config_json = JObject.Parse(source);

            // The recorders multiply FPS by SaveIntervalSecond to get the number of frames per
            // archive.
            FPS = (int)config_json["FPS"];
            SaveIntervalSecond = (int)config_json["SaveIntervalSecond"];

            ServerId = (string)config_json["ServerId"];
            ServerIp = (string)config_json["ServerIp"];
            ServerRootDirectory = (string)config_json["ServerRootDirectory"];
            ServerPassKeyPath = (string)config_json["ServerPassKeyPath"];

            RootDirectory = (string)config_json["RootDirectory"];
            string complessLevel = (string)config_json["CompressLevel"];

            // Both flags are optional and read as false when their key is absent; the JSON key for
            // removal is IsRemoveSendedFiles, with a trailing s.
            IsDebug = config_json["IsDebug"] != null ? (bool)config_json["IsDebug"] : false;
            IsRemoveSendedFile = config_json["IsRemoveSendedFiles"] != null ? (bool)config_json["IsRemoveSendedFiles"] : false;

            // Hours are compared inclusively against each frame's local hour, so Start 8 and End
            // 17 keep frames from 8:00 through 17:59.
            StartHour = (int)config_json["RecordingTime"]["Start"];
            EndHour= (int)config_json["RecordingTime"]["End"];

            // Only these three exact, case-sensitive names are accepted.
            if(complessLevel == "BestSpeed")
            {
                ComplessLevel = CompressionLevel.BestSpeed;
            }
            else if(complessLevel == "BestCompression")
            {
                ComplessLevel = CompressionLevel.BestCompression;
            }
            else if(complessLevel == "Default")
            {
                ComplessLevel = CompressionLevel.Default;
            }
            else
            {
                throw new IOException("Undefined complession level" + complessLevel + "}.");
            }

            if (!Directory.Exists(RootDirectory))
            {
                throw new IOException("Can't found Save RootDirectory {" + RootDirectory + "}.");
            }
        }
    }
}
