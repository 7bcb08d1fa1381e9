/*
 * String and StorageFile extensions that sort files by name, check paths through the WinRT storage
 * API, and do small date, age and phone-number conversions. Name checks lower-case the name and
 * test fixed prefixes, substrings and extensions. The StorageFile overloads pass file.Name to the
 * string versions. The path checks block the calling thread on the asynchronous storage calls and
 * turn any failure into false.
 */
using System;
using System.Linq;
using Windows.Storage;


namespace SharedClasses
{
    public static class SharedExtensions
    {
        /// <summary>
        /// Trims, then adds a leading plus only when no plus appears anywhere: " 4412345 " becomes
        /// "+4412345". A null input throws from Trim.
        /// </summary>
        public static string PreparedPhone(this string _phone)
        {
            string _number = _phone.Trim();
            if (_number.Contains("+"))
                return _number;
            return "+" + _number;
        }

        public static bool IsImage(this string _name)
        {
            if (_name == null)
                return false;
            var lowerName = _name.ToLower();
            // Names containing "log_" are excluded, so log screenshots are matched only by
            // IsLogImage even when they end in .png.
            if (lowerName.Contains("log_"))
                return false;
            return lowerName.EndsWith(".jpeg") || lowerName.EndsWith(".jpg") || lowerName.EndsWith(".png") || lowerName.EndsWith(".gif");
        }
        public static bool IsAudio(this string _name)
        {
            if (_name == null)
                return false;
            var lowerName = _name.ToLower();
            return lowerName.EndsWith(".wav") || lowerName.EndsWith(".mp3") || lowerName.EndsWith(".wma");
        }

        public static bool IsVideo(this string _name)
        {
            if (_name == null)
                return false;
            var lowerName = _name.ToLower();
            return lowerName.EndsWith(".mp4") || lowerName.EndsWith(".avi") || lowerName.EndsWith(".mpg") || lowerName.EndsWith(".mpeg");
        }

        public static bool IsForm(this string _name)
        {
            if (_name == null)
                return false;
            var lowerName = _name.ToLower();
            // Prefix test on the whole string, so a full path would not match; the StorageFile
            // overload passes only the name.
            return lowerName.StartsWith("patient_form") && lowerName.EndsWith(".png");
        }
        public static bool IsFormPdf(this string _name)
        {
            if (_name == null)
                return false;
            var lowerName = _name.ToLower();
            // Unlike IsForm this is a substring test that needs the trailing underscore:
            // "x_patient_form_1.pdf" matches, "patient_form.pdf" does not.
            return lowerName.Contains("patient_form_") && lowerName.EndsWith(".pdf");
        }
        public static bool IsLogImage(this string _name)
        {
            if (_name == null)
                return false;
            var lowerName = _name.ToLower();
            return lowerName.Contains("log_") && lowerName.EndsWith(".png");
        }
        public static bool IsImage(this StorageFile file)
        {
            return IsImage(file.Name);
        }
        public static bool IsFormImage(this StorageFile file)
        {
            return IsForm(file.Name);
        }

        public static bool IsLogImage(this StorageFile file)
        {
            return IsLogImage(file.Name);
        }

        public static bool IsFormPdf(this StorageFile file)
        {
            return IsFormPdf(file.Name);
        }
        public static bool IsAudio(this StorageFile file)
        {
            return IsAudio(file.Name);
        }

        public static bool IsVideo(this StorageFile file)
        {
            return IsVideo(file.Name);
        }

        public static bool IsLocalFile(this StorageFile file)
        {
            // Case-sensitive prefix test against the path of the app's local data folder.
            return file.Path.StartsWith(Windows.Storage.ApplicationData.Current.LocalFolder.Path);
        }

        public static bool FilePathExists(this string filePath)
        {
            try
            {
                string folder = System.IO.Path.GetDirectoryName(filePath);
                string file = System.IO.Path.GetFileName(filePath);

                // Blocks on the asynchronous lookups. Any exception, whether from a missing
                // folder, missing file, bad path or denied access, ends in the catch and yields
                // false.
                var storageFolder = StorageFolder.GetFolderFromPathAsync(folder).AsTask().GetAwaiter().GetResult();
                storageFolder.GetFileAsync(file).AsTask().GetAwaiter().GetResult();
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool PathExists(this string filePath)
        {
            try
            {
                StorageFolder.GetFolderFromPathAsync(filePath).AsTask().GetAwaiter().GetResult();
                return true;
            }
            catch
            {
                return false;
            }
        }
        public static DateTime EndOfDay(this DateTime date)
        {
            // Last millisecond of the same calendar day; the result has Kind Unspecified whatever
            // the input's Kind.
            return new DateTime(date.Year, date.Month, date.Day, 23, 59, 59, 999);
        }
        public static DateTimeOffset EndOfDay(this DateTimeOffset date)
        {
            // Keeps the input's offset, so the end of day is in that offset's local time.
            return new DateTimeOffset(date.Year, date.Month, date.Day, 23, 59, 59, 999, date.Offset);
        }
        
        public static DateTime StartOfDay(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, date.Day, 0, 0, 0,0);
        }

        public static DateTime StartOfHour(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, date.Day, date.Hour, 0, 0, 0);
        }

        public static BaseTime ToBaseTime(this DateTime dateNow)
        {
            // ConvertTimeToUtc treats Local and Unspecified kinds as local time and leaves Utc
            // unchanged. Parts below a second are dropped, and the offset is recorded as 0.
            DateTime dtUtc = TimeZoneInfo.ConvertTimeToUtc(dateNow);
            return new BaseTime()
            {
                _type = "datetime",
                year = dtUtc.Year,
                month = dtUtc.Month,
                day = dtUtc.Day,
                hour = dtUtc.Hour,
                minute = dtUtc.Minute,
                second = dtUtc.Second,
                microsecond = 0,
                utcoffset = 0
            };
        }
        public static int AsAge(this DateTime BirthDate)
        {

            // Year difference, minus one if this year's birthday has not come yet: a difference of
            // 30 becomes 29 when today is the day before the birthday. Compared against local
            // time.
            int age = DateTime.Now.Year - BirthDate.Year;
            if (DateTime.Now.Month < BirthDate.Month || (DateTime.Now.Month == BirthDate.Month && DateTime.Now.Day < BirthDate.Day))
                age--;

            return age;
        }

        public static int AsAge(this DateTimeOffset BirthDate)
        {

            // The birth date's own month and day are compared with today's local date; its offset
            // is not used.
            int age = DateTime.Now.Year - BirthDate.Year;
            if (DateTime.Now.Month < BirthDate.Month || (DateTime.Now.Month == BirthDate.Month && DateTime.Now.Day < BirthDate.Day))
                age--;

            return age;
        }

        public static long ToNowInMinutes(this DateTime dateTime)
        {
            // Ticks are 100 ns: dividing by 10000 gives ms, by 1000 more gives s, and by 60 more
            // gives minutes. Integer division truncates toward zero, so 150 s gives 2, and a
            // future time gives a negative value.
            return (DateTime.Now.Ticks - dateTime.Ticks) / 10000 / 1000 / 60;
        }
        
        public static int ToNowInSeconds(this DateTime dateTime)
        {
            // Same truncation, in whole seconds, narrowed to int.
            return (int)((DateTime.Now.Ticks - dateTime.Ticks) / 10000 / 1000);
        }
        /// <summary>
        /// Throws on null or empty input; otherwise upper-cases the first character with
        /// current-culture rules and keeps the rest, so "abc" becomes "Abc".
        /// </summary>
        public static string FirstCharToUpper(this string input) =>
        input switch
        {
            null => throw new ArgumentNullException(nameof(input)),
            "" => throw new ArgumentException($"{nameof(input)} cannot be empty", nameof(input)),
            _ => input.First().ToString().ToUpper() + input.Substring(1)
        };
    }


    public class BaseNumber
    {
        public float value { get; set; }
        public string _type { get; set; }
        /// <summary>
        /// Read-only mirror of value.
        /// </summary>
        public float floatValue {get {return value;}}
    }

}
