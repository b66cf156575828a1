namespace Xrm.Logging.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using CrmStandIn;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Workflow;
    using Moq;
    using Xunit;

    /// <summary>
    /// The library's jobs, called as a plug-in, a workflow activity or general code calls them.
    /// </summary>
    public class TraceHelperTests
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test starts with an empty
        /// store.
        /// </summary>
        private readonly OrganizationService service = new OrganizationService();

        [Fact]
        public void LogMessageCreatesCrmRecord()
        {
            this.Configure(1, null);

            TraceHelper.LogMessage("disk almost full", this.service, "Program.Main");

            var record = this.ErrorLogs().Single();
            Assert.Contains("disk almost full", record.GetAttributeValue<string>("xrmlog_message"));
            // A plain message is expected with option value 3.
            Assert.Equal(3, record.GetAttributeValue<OptionSetValue>("xrmlog_messagetype").Value);
            Assert.Equal("Program.Main", record.GetAttributeValue<string>("xrmlog_originatingmethod"));
        }

        [Fact]
        public void LogWarningAppendsToExistingFile()
        {
            // GetTempFileName creates the empty file first, so this checks that the warning is
            // added to an existing file and nothing comes before it.
            var path = Path.GetTempFileName();
            this.Configure(2, "<FileLog><FilePath>" + Uri.EscapeDataString(path) + "</FilePath></FileLog>");

            TraceHelper.LogWarning("queue is slow", this.service);

            var text = File.ReadAllText(path);
            File.Delete(path);
            Assert.StartsWith("Message Type : Warning", text);
            Assert.Contains("queue is slow", text);
        }

        [Fact]
        public void LogErrorWritesEventLogAndThrows()
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // Mono's local event log type writes entries as files under this folder, in a
            // subfolder named after the log.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + folder);
            this.Configure(3, "<EventLog><EventName>Application</EventName><EventSource>XrmTests</EventSource><EventId>7</EventId></EventLog>");

            var error = new InvalidOperationException("outer", new ArgumentException("root cause"));
            var thrown = Assert.Throws<Exception>(() => TraceHelper.LogError(error, this.service));

            // The variable is cleared so later tests don't write there.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            var entry = File.ReadAllText(Directory.GetFiles(Path.Combine(folder, "Application"), "*.log").Single());
            Directory.Delete(folder, true);
            // EventLogEntryType.Error has the value 1.
            Assert.Contains("EntryType: 1", entry);
            Assert.Contains("root cause", entry);
            Assert.Equal(CompleteErrorXml("outer", "root cause"), thrown.Message);
        }

        [Fact]
        public void LogErrorInsertsDatabaseRowAndThrows()
        {
            var rows = Path.GetTempFileName();
            var server = new SqlServerStandIn.TdsServer(0, rows);
            server.Start();
            var connection = "Data Source=127.0.0.1," + server.Port + ";Initial Catalog=Logs;User ID=logger;Password=secret";
            // Each Target is the Source with spaces removed, so "Message Type" is stored as
            // MessageType.
            var fields = new[] { "Message", "Message Type", "Stack Trace", "Source Method", "CallerOrigin", "Log Time" };
            this.Configure(4, "<DatabaseLog><ConnectionString>" + Uri.EscapeDataString(connection) + "</ConnectionString><TableName>ErrorLog</TableName>"
                + string.Concat(fields.Select(f => "<Field Source=\"" + f + "\" Target=\"" + f.Replace(" ", string.Empty) + "\" />")) + "</DatabaseLog>");
            Exception error;
            // The exception is thrown and caught so that StackTrace is set, since it is null on an
            // exception that was never thrown.
            try
            {
                throw new InvalidOperationException("database down");
            }
            catch (InvalidOperationException ex)
            {
                error = ex;
            }

            Assert.Throws<Exception>(() => TraceHelper.LogError(error, this.service, sourceMethod: "Job.Run"));

            var row = File.ReadAllText(rows).TrimEnd().Split('\t');
            File.Delete(rows);
            Assert.Equal("ErrorLog", row[0]);
            Assert.Contains("<Message>database down</Message>", row[1]);
            // The columns after the table name and message come as Target=value, and newlines in
            // the stack trace appear as a literal \n. CallerOrigin is General because no plug-in
            // or workflow context is given.
            Assert.Equal(new[] { "MessageType=Error", "StackTrace=" + error.StackTrace.Replace("\n", "\\n"), "SourceMethod=Job.Run", "CallerOrigin=General" }, row.Skip(2).Take(4));
            Assert.StartsWith("LogTime=" + DateTime.Now.ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture), row[6]);
        }

        [Fact]
        public void LogFaultFromGeneralCodeRecordsInnerFaultAndThrows()
        {
            this.Configure(1, null);
            var fault = new FaultException<OrganizationServiceFault>(
                new OrganizationServiceFault { Message = "outer fault", InnerFault = new OrganizationServiceFault { Message = "inner fault" } },
                new FaultReason("outer fault"));

            var thrown = Assert.Throws<Exception>(() => TraceHelper.LogError(fault, this.service));

            // The inner fault's message is expected both in the record and in the thrown message.
            Assert.Contains("<Message>inner fault</Message>", this.ErrorLogs().Single().GetAttributeValue<string>("xrmlog_message"));
            Assert.Contains("<Message>inner fault</Message>", thrown.Message);
        }

        [Fact]
        public void PluginErrorThrowsCustomMessageAndSkipsListedSteps()
        {
            var context = new Mock<IPluginExecutionContext>();
            context.Setup(c => c.PrimaryEntityName).Returns("account");
            context.Setup(c => c.MessageName).Returns("Create");
            context.Setup(c => c.Stage).Returns(20);
            var trace = new Mock<ITracingService>();
            this.Configure(1, null);

            // The arguments are the tracing service, source method, plug-in context, no workflow
            // context, handler type and a custom message. The user sees only the custom message,
            // while the trace gets the full error XML.
            var thrown = Assert.Throws<InvalidPluginExecutionException>(() => TraceHelper.LogError(
                new InvalidOperationException("plugin failed"), this.service, trace.Object, "Execute", context.Object, null, typeof(TraceHelperTests), "Please try again"));

            Assert.Equal("Please try again", thrown.Message);
            Assert.Contains("Stage : 20", this.ErrorLogs().Single().GetAttributeValue<string>("xrmlog_message"));
            trace.Verify(t => t.Trace(CompleteErrorXml("plugin failed"), It.IsAny<object[]>()));

            // A step that matches entity, message, stage and handler type is listed, and the error
            // still throws but adds no second record.
            var step = "<Steps><Step Entity=\"account\" Message=\"Create\" Stage=\"20\" EventHandler=\"" + typeof(TraceHelperTests).FullName + "\" /></Steps>";
            // ConfigEntity returns the stored instance, so this edit changes what the library
            // reads next.
            this.ConfigEntity()["PluginStepInfo"] = step;
            Assert.Throws<InvalidPluginExecutionException>(() => TraceHelper.LogError(
                new InvalidOperationException("plugin failed again"), this.service, null, "Execute", context.Object, null, typeof(TraceHelperTests)));
            Assert.Single(this.ErrorLogs());
        }

        [Fact]
        public void WorkflowErrorRecordsStageName()
        {
            var context = new Mock<IWorkflowContext>();
            context.Setup(c => c.StageName).Returns("Approval");
            context.Setup(c => c.PrimaryEntityName).Returns("contact");
            context.Setup(c => c.MessageName).Returns("Update");
            this.Configure(1, null);

            Assert.Throws<Exception>(() => TraceHelper.LogError(
                new InvalidOperationException("activity failed"), this.service, null, "Execute", null, context.Object, typeof(TraceHelperTests)));

            var message = this.ErrorLogs().Single().GetAttributeValue<string>("xrmlog_message");
            Assert.Contains("Stage : Approval", message);
            Assert.Contains("<Message>activity failed</Message>", message);

            // Without a handler type the record shows "<Not Specified>".
            Assert.Throws<Exception>(() => TraceHelper.LogError(
                new InvalidOperationException("no handler"), this.service, null, "Execute", null, context.Object));
            Assert.Contains("Event Handler : <Not Specified>", this.ErrorLogs().Last().GetAttributeValue<string>("xrmlog_message"));
        }

        [Fact]
        public void NothingIsThrownOrLoggedWhenNotAskedFor()
        {
            this.Configure(1, null);
            // With passExceptionToUser false nothing is thrown, but the record is still written.
            TraceHelper.LogError(new InvalidOperationException("kept quiet"), this.service, passExceptionToUser: false);
            Assert.Single(this.ErrorLogs());

            // Turning logging off stops both messages and errors from being recorded, so the count
            // stays at one.
            this.ConfigEntity()["xrmlog_logging"] = false;
            TraceHelper.LogMessage("not logged", this.service);
            TraceHelper.LogError(new InvalidOperationException("not logged"), this.service);
            Assert.Single(this.ErrorLogs());
        }

        [Fact]
        public void RetryRunsMaxRetryCountPlusOneTimes()
        {
            this.Configure(1, null);
            TraceHelper.LogMessage("retry test", this.service);
            var runs = 0;
            Exception last = null;

            // The action always fails, so it runs MaxRetryCount 2 plus one, which is 3 times, and
            // the callback receives the last exception, "try 3".
            RetryUtility.Retry(() => { runs++; throw new InvalidOperationException("try " + runs); }, 0, ex => last = ex);

            Assert.Equal(3, runs);
            Assert.Equal("try 3", last.Message);

            var tries = 0;
            // The value-returning overload returns the result of the first successful run, here
            // the second.
            Assert.Equal(42, RetryUtility.Retry(() => { if (++tries == 1) { throw new InvalidOperationException(); } return 42; }, 0, null));
        }

        /// <summary>
        /// Nests each message inside the previous Error. For example, ("outer", "root cause") gives
        /// Errors containing Error "outer", which contains Error "root cause". XElement.ToString
        /// indents the result.
        /// </summary>
        internal static string CompleteErrorXml(params string[] messages)
        {
            var errors = new System.Xml.Linq.XElement("Errors");
            var parent = errors;
            foreach (var message in messages)
            {
                var error = new System.Xml.Linq.XElement("Error", new System.Xml.Linq.XElement("Message", message));
                parent.Add(error);
                parent = error;
            }

            return errors.ToString();
        }

        /// <summary>
        /// Stores one configuration record with MaxRetryCount 2 and the given type and LogInfo;
        /// calling it twice in one test would make ConfigEntity fail.
        /// </summary>
        internal void Configure(int loggingType, string logInfo)
        {
            var config = new Entity("xrmlog_logconfiguration");
            config["xrmlog_logging"] = true;
            config["LoggingType"] = new OptionSetValue(loggingType);
            config["LogInfo"] = logInfo;
            config["Type"] = "onpremise";
            config["MaxRetryCount"] = 2;
            config["RetryInterval"] = 0;
            config["PluginStepInfo"] = "<Steps />";
            config["WorkflowActivityStepInfo"] = "<Steps />";
            this.service.Create(config);
        }

        internal Entity ConfigEntity()
        {
            // Single throws unless exactly one configuration record is stored.
            return this.service.RetrieveMultiple(new QueryExpression("xrmlog_logconfiguration")).Entities.Single();
        }

        internal DataCollection<Entity> ErrorLogs()
        {
            return this.service.RetrieveMultiple(new QueryExpression("xrmlog_errorlog")).Entities;
        }
    }
}
