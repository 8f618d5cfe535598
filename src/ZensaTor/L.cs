using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using norveRio;

namespace ZensaTor
{
    /// <summary>
    /// 한 가지 언어
    /// </summary>
    /// <param name="code">언어 코드 (파일명과 같다. 예: ko-kr, en-us)</param>
    /// <param name="name">언어 파일의 "Language" 값으로 표시된 언어 이름</param>
    public record LanguageItem(string code, string name)
    {
        /// <summary>
        /// Example: name "English", code "en-us" gives "English (en-us)".
        /// </summary>
        public string text => $"{name} ({code})";

        public override string ToString() => text;
    }

    // 바인딩은 언어를 바꾼 뒤 재시작 없이 적용하려고 바뀔 때 알림이 필요하다.
    public class L : INotifyPropertyChanged
    {
        public const string defaultCode = "ko-kr";                              // 파일이 없는 언어를 고르거나 파일을 읽지 못할 때 대신 쓸 언어

        public static List<LanguageItem> getList()
        {
            var langDirPath = Path.Combine(wCommon.baseDirectory, "Languages");
            var list = new List<LanguageItem>();
            try
            {
                foreach (var filePath in Directory.GetFiles(langDirPath, "*.json"))
                {
                    var ok = wJson.deserializeFile(out Dictionary<string, string>? fileMap, filePath);
                    if (!ok)
                    {
                        wLogger.log($"[L] Failed to read a language file. (file={Path.GetFileName(filePath)})");
                        continue;
                    }

                    // 표시는 파일의 Language 값으로 한다. 없으면 파일명(코드)로 대신한다.
                    var code = Path.GetFileNameWithoutExtension(filePath).ToLowerInvariant();
                    fileMap!.TryGetValue("Language", out var name);
                    list.Add(new LanguageItem(code, name ?? code));
                }
                // Entries are sorted by code, not by display name, so the order does not depend on
                // the current language.
                list.Sort((a, b) => string.Compare(a.code, b.code, StringComparison.Ordinal));
            }
            catch (Exception e)
            {
                // On failure, such as a missing Languages folder, the entries collected so far are
                // returned, possibly none.
                wLogger.log(e, "[L] Failed to list the language files.");
            }
            return list;
        }

        public static L i { get; } = new();

        public event PropertyChangedEventHandler? PropertyChanged;

        private Dictionary<string, string> map = new();                         // 언어 파일의 키/값
        public string code { get; private set; } = "";                          // 로드된 언어 코드
        private CultureInfo culture = CultureInfo.InvariantCulture;             // 로드된 언어 문화권 (f()에서 숫자/날짜 형식용). 코드가 이상하면 불변.

        public void loadDefault()
        {
            var code = string.IsNullOrEmpty(App.setting.language) ? defaultCode : App.setting.language;
            load(code);
        }

        /// <summary>
        /// 언어 파일을 읽는다. 읽지 못하면 기본 언어로 대신한다.
        /// </summary>
        public void load(string code)
        {
            if (tryLoad(code))
                return;

            wLogger.log($"[L] Failed to load the language file. (code={code})");

            // There is one fallback only. If the default also fails, the previously loaded map and
            // code stay in place.
            if (code != defaultCode)
                tryLoad(defaultCode);
        }

        private bool tryLoad(string code)
        {
            var filePath = Path.Combine(wCommon.baseDirectory, "Languages", code + ".json");
            if (!wJson.deserializeFile(out Dictionary<string, string>? newMap, filePath) || newMap == null)
                return false;
            // Map and code are replaced only after a successful read, so a failed load never
            // leaves a half-switched language.
            map = newMap;
            this.code = code;
            try
            {
                // Example: "ko-kr" gives ko-KR number and date formats in f(). Codes that are not
                // cultures fall back to invariant.
                culture = CultureInfo.GetCultureInfo(code);
            }
            catch
            {
                culture = CultureInfo.InvariantCulture;
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));  // 인덱서 바인딩 갱신
            return true;
        }

        public string this[string key] => map.TryGetValue(key, out var value) ? value : key;    // 못 찾으면 키값

        /// <summary>
        /// 서식 문자열을 읽어 채워 넣는다. 서식이 잘못되면 예외 대신 원문을 돌려준다.
        /// </summary>
        public string f(string key, params object[] args)
        {
            var text = this[key];
            try
            {
                // Example: text "{0:N0} stores" with args [1234] gives "1,234 stores" under en-us.
                return string.Format(culture, text, args);
            }
            catch (Exception e)
            {
                wLogger.log(e, $"[L] Bad format string. (key={key})");
                return text;
            }
        }
    }
}
