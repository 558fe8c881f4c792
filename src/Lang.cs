/*
 * Chooses between Chinese and English text by reading the game's localizer through reflection,
 * with no compile-time reference to it. ResolveType finds the type named Localizer and caches it,
 * and the field and property handles are cached in static fields the first time they are found.
 * IsEnglish combines the integer m_locale field with the active culture name. T uses that answer
 * to pick one of two strings, and LastDiagnostic reports both raw values together with the
 * decision. Any missing type, member or value, and any exception, resolves to Chinese.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace TabsLevelReplay
{
    /// <summary>按游戏当前语言在中文 / 英文文本之间选择。</summary>
    internal static class Lang
    {
        private const int LANG_CH = 7;
        /// <summary>
        /// Cached once found. A null result is stored too, but the null check below treats it as a
        /// miss, so the assemblies are scanned again on each call until the type exists.
        /// </summary>
        private static Type _type;
        private static FieldInfo _localeField;
        private static PropertyInfo _ciProp;

        private static Type ResolveType()
        {
            if (_type != null)
            {
                return _type;
            }
            Type t = Type.GetType("Localizer");
            if (t == null)
            {
                // A bare type name given to Type.GetType only searches the calling assembly and
                // the core library, so every loaded assembly is scanned and the first match wins.
                foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    t = asm.GetType("Localizer");
                    if (t != null)
                    {
                        break;
                    }
                }
            }
            _type = t;
            return t;
        }

        private static string ReadCultureName()
        {
            try
            {
                Type t = ResolveType();
                if (t == null)
                {
                    return null;
                }
                // The handle is cached only after a successful lookup, so a missing property is
                // looked up again on each call.
                if (_ciProp == null)
                {
                    _ciProp = t.GetProperty("ActiveCultureInfo", BindingFlags.Static | BindingFlags.Public);
                }
                if (_ciProp == null)
                {
                    return null;
                }
                object value = _ciProp.GetValue(null, null);
                if (value == null)
                {
                    return null;
                }
                CultureInfo ci = value as CultureInfo;
                // A CultureInfo gives its Name, such as zh-CN. Any other value falls back to
                // ToString, so IsEnglish can still search it for zh.
                return ci != null ? ci.Name : value.ToString();
            }
            catch
            {
                return null;
            }
        }

        internal static string LastDiagnostic()
        {
            try
            {
                Type t = ResolveType();
                if (t == null)
                {
                    return "Localizer type not found -> fallback zh";
                }
                if (_localeField == null)
                {
                    // NonPublic is included so a private static field is still found. The handle
                    // is shared with IsEnglish through the same cached field.
                    _localeField = t.GetField("m_locale", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }
                int? locale = null;
                if (_localeField != null)
                {
                    object raw = _localeField.GetValue(null);
                    if (raw != null)
                    {
                        locale = Convert.ToInt32(raw);
                    }
                }
                string culture = ReadCultureName();
                if (culture == null)
                {
                    culture = "?";
                }
                // Calls IsEnglish instead of repeating its logic, so the reported result always
                // matches what T picks.
                string result = IsEnglish() ? "en" : "zh";
                return "m_locale=" + (locale.HasValue ? locale.Value.ToString() : "null") + " culture=" + culture + " -> " + result;
            }
            catch (Exception ex)
            {
                return "diag error: " + ex.Message;
            }
        }

        internal static bool IsEnglish()
        {
            try
            {
                Type t = ResolveType();
                if (t == null)
                {
                    return false;
                }
                // Read before the field so the m_locale branch can tell a not-yet-initialised zero
                // from a real locale value.
                string culture = ReadCultureName();
                if (_localeField == null)
                {
                    _localeField = t.GetField("m_locale", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                }
                if (_localeField != null)
                {
                    object raw = _localeField.GetValue(null);
                    if (raw != null)
                    {
                        int locale = Convert.ToInt32(raw);
                        // 0 且读不到文化名: 多半是还没初始化, 按中文处理
                        if (locale == 0 && string.IsNullOrEmpty(culture))
                        {
                            return false;
                        }
                        // Any value other than LANG_CH counts as English. For example, 0 with
                        // culture en-US gives true, while LANG_CH gives false whatever the
                        // culture.
                        return locale != LANG_CH;
                    }
                }
                // Reached only when the field is missing or holds null. A culture containing zh in
                // any case, such as zh-CN or ZH-TW, means Chinese, anything else means English,
                // and no culture means Chinese.
                if (!string.IsNullOrEmpty(culture))
                {
                    return culture.IndexOf("zh", StringComparison.OrdinalIgnoreCase) < 0;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        internal static string T(string zh, string en)
        {
            try
            {
                return IsEnglish() ? en : zh;
            }
            catch
            {
                return zh;
            }
        }
    }
}
