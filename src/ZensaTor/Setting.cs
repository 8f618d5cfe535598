/*
 * Persists the id, pw and language settings as ZensaTor.json in wCommon.baseDirectory.
 */
using System.IO;
using norveRio;

namespace ZensaTor
{
    public class Setting
    {
        public string id { get; set; }
        public string pw { get; set; }
        public string language { get; set; } = L.defaultCode;

        public void load()
        {
            // When the read fails, App.setting is left untouched and keeps its defaults.
            if (!wJson.deserializeFile(out Setting parsed, Path.Combine(wCommon.baseDirectory, "ZensaTor.json")))
            {
                return;
            }
            if (string.IsNullOrEmpty(parsed.language))
            {
                parsed.language = L.defaultCode;
            }
            // Replaces App.setting with the parsed instance instead of filling this one; save
            // likewise writes App.setting.
            App.setting = parsed;
        }

        public void save() => wJson.serializeFile(App.setting, true, Path.Combine(wCommon.baseDirectory, "ZensaTor.json"));
    }
}
