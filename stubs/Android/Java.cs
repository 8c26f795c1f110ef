// Stand-in for the Java.* bindings of Mono.Android: objects, reflection, locale, calendar and date formatting, URL decoding.
using System;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text;

namespace Java.Lang
{
    public class Object
    {
        public Class Class => new Class(GetType());
    }

    public sealed class Class : Object
    {
        private readonly Type type;

        internal Class(Type type)
        {
            this.type = type;
        }

        public Reflect.Field GetDeclaredField(string name)
        {
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return field != null ? new Reflect.Field(field) : throw new MissingFieldException(type.Name, name);
        }
    }
}

namespace Java.Lang.Reflect
{
    public sealed class Field : Java.Lang.Object
    {
        private readonly FieldInfo field;

        internal Field(FieldInfo field)
        {
            this.field = field;
        }

        public bool Accessible { get; set; }

        /// <summary>
        /// Accessible is never checked, so private fields are read either way, unlike Java, which
        /// throws IllegalAccessException unless setAccessible(true) was called.
        /// </summary>
        public Java.Lang.Object Get(Java.Lang.Object obj)
        {
            return (Java.Lang.Object)field.GetValue(obj);
        }
    }
}

namespace Java.Util
{
    public sealed class Locale : Java.Lang.Object
    {
        // The phone's language, taken from the culture the process starts with (a phone always has one: en-US when the process has none).
        public static Locale Default { get; set; } = FromCulture(CultureInfo.CurrentCulture.Name.Length > 0 ? CultureInfo.CurrentCulture : new CultureInfo("en-US"));

        public Locale(string language) : this(language, "")
        {
        }

        public Locale(string language, string country)
        {
            Language = language ?? "";
            Country = country ?? "";
        }

        internal string Language { get; }

        internal string Country { get; }

        internal CultureInfo Culture
        {
            get
            {
                try
                {
                    return CultureInfo.GetCultureInfo(Country.Length > 0 ? Language + "-" + Country : Language);
                }
                catch (CultureNotFoundException)
                {
                    return CultureInfo.InvariantCulture;
                }
            }
        }

        public override string ToString()
        {
            return Country.Length > 0 ? Language + "_" + Country : Language;
        }

        private static Locale FromCulture(CultureInfo culture)
        {
            var parts = culture.Name.Split('-');
            return new Locale(parts[0], parts.Length > 1 ? parts[parts.Length - 1] : "");
        }
    }

    public sealed class Date : Java.Lang.Object
    {
        public Date(long milliseconds)
        {
            Time = milliseconds;
        }

        internal long Time { get; }

        internal DateTime LocalDateTime => DateTimeOffset.FromUnixTimeMilliseconds(Time).LocalDateTime;
    }

    public sealed class Calendar : Java.Lang.Object
    {
        private Calendar()
        {
            TimeInMillis = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// The locale is ignored in this stub, and the calendar always starts at the current UTC
        /// time.
        /// </summary>
        public static Calendar GetInstance(Locale locale)
        {
            return new Calendar();
        }

        public long TimeInMillis { get; set; }

        public Date Time => new Date(TimeInMillis);
    }
}

namespace Java.Text
{
    public sealed class SimpleDateFormat : Java.Lang.Object
    {
        private readonly string pattern;
        private readonly Java.Util.Locale locale;

        public SimpleDateFormat(string pattern) : this(pattern, Java.Util.Locale.Default)
        {
        }

        public SimpleDateFormat(string pattern, Java.Util.Locale locale)
        {
            this.pattern = pattern;
            this.locale = locale ?? Java.Util.Locale.Default;
        }

        public string Format(Java.Util.Date date)
        {
            return date.LocalDateTime.ToString(ToDotNetPattern(pattern), locale.Culture);
        }

        // Java pattern letters to .NET custom format letters ('a' is the AM/PM marker, 'E' the day name).
        private static string ToDotNetPattern(string javaPattern)
        {
            var result = new StringBuilder();
            for (int i = 0; i < javaPattern.Length; i++)
            {
                char c = javaPattern[i];
                int run = 1;
                while (i + run < javaPattern.Length && javaPattern[i + run] == c)
                {
                    run++;
                }
                if (c == '\'')
                {
                    int end = javaPattern.IndexOf('\'', i + 1);
                    end = end < 0 ? javaPattern.Length : end;
                    result.Append('"').Append(javaPattern, i + 1, end - i - 1).Append('"');
                    i = end;
                    continue;
                }
                string letters = c switch
                {
                    'E' => run >= 4 ? "dddd" : "ddd",
                    'a' => "tt",
                    'y' => run == 2 ? "yy" : "yyyy",
                    _ when char.IsLetter(c) && "MdHhms".IndexOf(c) >= 0 => new string(c, run),
                    _ when char.IsLetter(c) => "",
                    _ => "\\" + new string(c, 1)
                };
                if (!char.IsLetter(c))
                {
                    letters = string.Concat(System.Linq.Enumerable.Repeat(letters, run));
                }
                result.Append(letters);
                i += run - 1;
            }
            return result.Length == 1 ? "%" + result : result.ToString();
        }
    }
}

namespace Java.Net
{
    public static class URLDecoder
    {
        /// <summary>
        /// enc is ignored and the text is always decoded as UTF-8, unlike Java, which uses the
        /// named charset and throws for an unsupported one.
        /// </summary>
        public static string Decode(string s, string enc)
        {
            return WebUtility.UrlDecode(s);
        }
    }
}
