/*
 * Appends one line per log entry to an existing text file, whose path comes from the optional
 * FilePath element of an XML settings string after URL-decoding. The file is never created: when
 * it is missing, Log writes nothing and also does not rethrow errors. Writes are serialized on the
 * shared LockObject, and error entries are rethrown to the caller after the write.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using System.Web;
using Microsoft.Xrm.Sdk;

namespace Xrm.Logging
{
    internal class FileLogger : LoggerBase
    {
        private string filePath;
        internal string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }

        internal FileLogger(string logInfo, int crmType)
            :base(logInfo,crmType)
        {
            ParseLoggingInfo(logInfo);
        }

        internal override void ParseLoggingInfo(string logInfo)
        {
            XElement fileLoggingInfo = XElement.Parse(logInfo);
            XElement fileInfo = fileLoggingInfo.Element("FilePath");
            if (fileInfo != null)
                FilePath = HttpUtility.UrlDecode(fileInfo.Value);
        }

        internal override void Log()
        {
            if (File.Exists(FilePath))
            {
                // Error entries use CrmHelper's error text; other entries get the message with the
                // current time appended, formatted in the current culture.
                var logMessage = MessageType == CrmValues.MessageType.Error
                                      ? CrmHelper.GetErrorMessage(this)
                                      : CrmHelper.GetMessage(this,
                                                           string.Format("{0}, Logged Time: {1}", Message, DateTime.Now));

                LogMessageToFile(logMessage);
            }
        }

        private void LogMessageToFile(string message)
        {
            lock (LockObject)
            {
                // Existence is checked again under the lock, and an empty message is skipped.
                if (File.Exists(filePath) && !string.IsNullOrEmpty(message))
                {
                    using (var sw = new StreamWriter(filePath, true))
                    {
                        sw.WriteLine(string.Format(CultureInfo.CurrentCulture, "Message Type : {0}. Message : {1}", MessageType.ToString(), message));
                    }
                }
            }

            if (MessageType == CrmValues.MessageType.Error)
            {
                CrmHelper.ThrowFaultToCaller(this);
            }
        }
    }
}
