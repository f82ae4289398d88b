// Stand-in for the maker's Torritix.Obviria.Logger assembly: the update service's activity log, one
// tab-separated line an entry in a file of the service's data folder.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Torritix.Obviria.Logger
{
    public sealed class ActivityLog
    {
        private readonly object _Lock = new object();
        private readonly string _Path;

        public ActivityLog(string path)
        {
            _Path = path;
        }

        public void Write(string application, string message)
        {
            lock (_Lock)
            {
                File.AppendAllText(_Path, string.Format("{0:o}\t{1}\t{2}{3}", DateTime.Now, application, message, Environment.NewLine));
            }
        }

        /// <summary>
        /// The entries written from start to end, as CSV with a header or as the raw lines.
        /// </summary>
        public Stream Read(DateTime start, DateTime end, bool csv)
        {
            var text = new StringBuilder(csv ? "Time,Application,Message" + Environment.NewLine : "");
            lock (_Lock)
            {
                foreach (string line in File.Exists(_Path) ? File.ReadAllLines(_Path) : Array.Empty<string>())
                {
                    string[] fields = line.Split('\t');
                    DateTime time = DateTime.Parse(fields[0], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    if (time >= start && time <= end)
                    {
                        text.AppendLine(csv ? string.Join(",", fields.Select((field) => "\"" + field.Replace("\"", "\"\"") + "\"")) : line);
                    }
                }
            }
            return new MemoryStream(Encoding.UTF8.GetBytes(text.ToString()));
        }
    }
}
