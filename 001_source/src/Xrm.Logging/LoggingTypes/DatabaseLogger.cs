/*
 * Writes one log entry as a parameterized SQL INSERT. The constructor parses an XML settings
 * string into a connection, a command and a map from source field names to table column names. Log
 * then builds the column list and a matching value list from that map, filling the command's
 * parameters while it builds the values. It formats the INSERT text and runs it on a connection
 * that is opened and closed around that single call. Error entries are afterwards passed back to
 * the caller through CrmHelper.ThrowFaultToCaller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Web;
using System.Collections.Specialized;
using Microsoft.Xrm.Sdk;

namespace Xrm.Logging
{
    internal class DatabaseLogger : LoggerBase
    {
        private string connectionString;
        private SqlConnection connection;
        private SqlCommand command;
        private string tableName;
        /// <summary>
        /// Maps source field name to target column name; stays null when the settings root is not
        /// DatabaseLog, and then Log does nothing.
        /// </summary>
        private NameValueCollection fieldMapCollection;

        internal string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value; }
        }

        internal SqlConnection Connection
        {
            get { return connection; }
            set { connection = value; }
        }

        internal SqlCommand Command
        {
            get { return command; }
            set { command = value; }
        }

        internal NameValueCollection FieldMapCollection
        {
            get { return fieldMapCollection; }
            set { fieldMapCollection = value; }
        }

        internal string TableName
        {
            get { return tableName; }
            set { tableName = value; }
        }

        internal DatabaseLogger(string logInfo, int crmType) : base(logInfo, crmType)
        {
            ParseLoggingInfo(logInfo);
        }

        internal override void ParseLoggingInfo(string logInfo)
        {
            // Any other root name leaves every member unset. A missing ConnectionString or
            // TableName element, or a Field without a Source or Target attribute, makes .Value
            // throw here.
            XElement databaseLogInfo = XElement.Parse(logInfo);
            if (databaseLogInfo.Name.LocalName.Equals("DatabaseLog", StringComparison.OrdinalIgnoreCase))
            {
                ConnectionString = HttpUtility.UrlDecode(databaseLogInfo.Element("ConnectionString").Value);
                Connection = new SqlConnection(ConnectionString);
                Command = new SqlCommand();
                Command.Connection = connection;
                TableName = HttpUtility.UrlDecode(databaseLogInfo.Element("TableName").Value);
                var fieldMap = databaseLogInfo.Descendants("Field");
                fieldMapCollection = new NameValueCollection();
                foreach (var item in fieldMap)
                {
                    // A repeated Source keeps a single key; NameValueCollection joins its targets
                    // with commas, so targets A and B read back as "A,B".
                    fieldMapCollection.Add(item.Attribute("Source").Value, item.Attribute("Target").Value);
                }
            }
        }

        internal override void Log()
        {
            if (FieldMapCollection != null && FieldMapCollection.Count > 0)
            {
                string message;
                var columns = GetColumns();
                var values = GetValueString(out message);
                var query = PrepareQuery(columns, values);
                // The INSERT runs only when a "Message" entry in the map produced non-empty text;
                // without one nothing is written, yet an error is still rethrown below.
                if (!string.IsNullOrEmpty(message))
                {
                    Command.CommandText = query;
                    Command.CommandType = CommandType.Text;
                    try
                    {
                        // An exception from Open or ExecuteNonQuery leaves the method after the
                        // finally block, so the rethrow below is skipped and the caller sees the
                        // database exception instead.
                        Connection.Open();
                        Command.ExecuteNonQuery();
                    }
                    finally
                    {
                        if (Connection.State == ConnectionState.Open)
                        {
                            Connection.Close();
                        }
                    }
                }

                // Restating the error to the caller
                if (MessageType == CrmValues.MessageType.Error)
                {
                    CrmHelper.ThrowFaultToCaller(this);
                }
            }
        }

        private string GetColumns()
        {
            var columns = new StringBuilder();
            // Only map keys named in this comma-separated resource list become columns; other keys
            // are left out.
            string[] sourceFields = Resource.CrmResources.DatabaseLoggingSourceFields.Split(',');
            columns.Append("(");
            foreach (var item in FieldMapCollection.Keys)
            {
                if (sourceFields.Contains(item.ToString()))
                {
                    // Brackets quote the target as a SQL identifier. Example: Message->Msg and Log
                    // Time->LoggedOn give "([Msg],[LoggedOn])".
                    columns.Append(string.Format("[{0}]", FieldMapCollection[item.ToString()]));
                    columns.Append(",");
                }
            }
            // Drops the trailing comma; when no key is selected the result is "()".
            if (columns.ToString().EndsWith(","))
            {
                columns.Remove(columns.Length - 1, 1);
            }
            columns.Append(")");
            return columns.ToString();
        }

        private string GetValueString(out string message)
        {
            message = null;
            var values = new StringBuilder();
            // Clearing first restarts parameter numbering at @p0 on every Log call, because the
            // same command object is reused.
            Command.Parameters.Clear();
            values.Append("(");
            // Walks the same Keys in the same order as GetColumns; a key matching no case adds no
            // value.
            foreach (var key in FieldMapCollection.Keys)
            {
                switch (key.ToString())
                {
                    case "Message":
                        message = MessageType == CrmValues.MessageType.Error ? CrmHelper.GetErrorMessage(this) : CrmHelper.GetMessage(this, Message);
                        values.Append(AddParameter(message));
                        values.Append(",");
                        break;
                    case "Message Type":
                        values.Append(AddParameter(MessageType.ToString()));
                        values.Append(",");
                        break;
                    case "Stack Trace":

                        if (MessageType == CrmValues.MessageType.Error)
                        {
                            // Uses the plain exception's trace when one was set, otherwise the
                            // fault exception's trace.
                            var stackTrace = ((Exception != null) ? Exception.StackTrace : FaultException.StackTrace);
                            values.Append(AddParameter(stackTrace));
                            values.Append(",");
                        }
                        else
                        {
                            // Non-error entries fill this column with an empty SQL string literal
                            // and take no parameter.
                            values.Append("''");
                            values.Append(",");
                        }
                        break;
                    case "Source Method":
                        values.Append(AddParameter(MethodSource));
                        values.Append(",");
                        break;
                    case "CallerOrigin":
                        values.Append(AddParameter(CrmHelper.GetCallerType(this).ToString()));
                        values.Append(",");
                        break;
                    case "Log Time":
                        // Invariant culture keeps the time text independent of the server's locale
                        // settings.
                        values.Append(AddParameter(DateTime.Now.ToString(CultureInfo.InvariantCulture)));
                        values.Append(",");
                        break;
                }
            }

            if (values.ToString().EndsWith(","))
            {
                values.Remove(values.Length - 1, 1);
            }
            values.Append(")");
            return values.ToString();
        }

        private string AddParameter(string value)
        {
            // The name comes from the current parameter count: the first value gets @p0 and the
            // second @p1, so "Message" then "Message Type" gives "(@p0,@p1)".
            var name = "@p" + Command.Parameters.Count.ToString(CultureInfo.InvariantCulture);
            // A null value is stored as an empty string.
            Command.Parameters.AddWithValue(name, value ?? string.Empty);
            return name;
        }

        private string PrepareQuery(string colString, string valueString)
        {
            // Fills placeholders 0, 1 and 2 of the resource format with the table name, column
            // list and value list; table and column names enter the text directly, values only as
            // parameter names.
            return string.Format(CultureInfo.CurrentCulture, Resource.CrmResources.InsertStringFormat, TableName, colString, valueString);
        }
    }
}
