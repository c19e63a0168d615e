namespace ObnoTecServer
{
    using System;
    using System.IO;
    using System.Text.Json;

    /// <summary>
    /// The server's settings, kept in a file in the data folder; a change is saved at once.
    /// </summary>
    public class Config
    {
        private String file;
        private Int32 _portNumber = 8090;
        private String _language = "en";

        public Int32 PortNumber
        {
            get { return _portNumber; }
            set { _portNumber = value; Save(); }
        }

        public String Language
        {
            get { return _language; }
            set { _language = value; Save(); }
        }

        /// <summary>
        /// Where the newest version number is published, as plain text.
        /// </summary>
        public String UpdateAddress { get; set; } = "";

        public static Config Load(String file)
        {
            var config = File.Exists(file) ? JsonSerializer.Deserialize<Config>(File.ReadAllText(file)) : new Config();
            config.file = file;
            return config;
        }

        private void Save()
        {
            if (file != null)
            {
                File.WriteAllText(file, JsonSerializer.Serialize(this));
            }
        }
    }
}
