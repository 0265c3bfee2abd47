/*
 * Appends timestamped, tab-separated lines for one component to a file in the current user's temp
 * folder. Write formats each line into an in-memory buffer. While FlushToDiskNow is true, which is
 * the default, it appends the buffer to the file and clears it; while it is false, lines build up
 * until a later Write runs with it true. Logging failures are swallowed, so callers never see an
 * error from Write.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace RENBEVIA.Shared
{
    internal class Logger
    {
        /// <summary>
        /// File name only; it is appended directly to the temp path.
        /// </summary>
        private String _logname = null;
        private String _component = null;

        public bool Active { get; set; }
        public bool FlushToDiskNow { get; set; }

        private System.Text.StringBuilder sb = new System.Text.StringBuilder();
        
        public Logger(string logname, string componentName)
        {
            this._logname = logname;
            this._component = componentName;
            init();
        }

        private Logger()
        {
            init();
        }

        ~Logger()
        {
            if (sb != null)
            {
                sb.Clear();
                sb = null;
            }
        }

        private void init()
        {
            Active = true;
            FlushToDiskNow = true;
        }

        /// <summary>
        /// Does nothing while Active is false; lines written during that time are dropped, not
        /// buffered.
        /// </summary>
        public void Write(string text)
        {
            if (!Active)
                return;
            try
            {
                // Produces, for example, "<now>\tAgent\tstarted\r\n", with the timestamp in the
                // current culture's default format.
                string s = string.Format("{0}\t{1}\t{2}\r\n", DateTime.Now, this._component, text);

                sb.AppendFormat("{0}", s);
                if (FlushToDiskNow)
                {
                    DumpLogToFile();
                    sb.Clear();
                }
            }
            catch (Exception)
            {
            }
        }

        private static void AddText(FileStream fs, string value)
        {
            // GetBytes emits no byte order mark, so each append adds plain UTF-8 bytes.
            byte[] info = new System.Text.UTF8Encoding(true).GetBytes(value);
            fs.Write(info, 0, info.Length);
        }

        private void DumpLogToFile()
        {
            // Serializes file writes on this instance; Write clears the buffer after this method
            // returns.
            lock (this)
            {
                FileStream fs = null;
                try
                {
                    // GetTempPath ends with a separator, so simple concatenation gives a path
                    // inside the temp folder; Append creates the file if it is missing.
                    fs = new
                     FileStream(System.IO.Path.GetTempPath() + this._logname, FileMode.Append);
                    AddText(fs, sb.ToString());
                    fs.Close();
                }
                catch (Exception)
                {
                    if (fs != null)
                        fs.Close();
                    return;
                }
            }
        }
    }
}
