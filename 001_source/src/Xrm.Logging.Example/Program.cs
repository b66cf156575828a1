namespace Xrm.Logging.Example
{
    using System;
    using System.IO;
    using System.ServiceModel;
    using CrmStandIn;
    using Microsoft.Xrm.Sdk;

    /// <summary>
    /// Calls Xrm.Logging as general code would, with the CRM stand-in as the organization service.
    /// Usage: Xrm.Logging.Example.exe &lt;loggingType 1-4&gt; [&lt;LogInfo file&gt;]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The CRM host's part: the organization service and its logging configuration record.
            var service = new OrganizationService();
            // No arguments throws IndexOutOfRangeException at args[0], and a non-number there
            // throws FormatException; the option value 1 to 4 selects the log target.
            var config = new Entity("xrmlog_logconfiguration");
            config["xrmlog_logging"] = true;
            config["LoggingType"] = new OptionSetValue(int.Parse(args[0]));
            // Without a second argument LogInfo is null, which the tests pair with logging type 1.
            config["LogInfo"] = args.Length > 1 ? File.ReadAllText(args[1]) : null;
            config["Type"] = "onpremise";
            config["MaxRetryCount"] = 2;
            config["RetryInterval"] = 1;
            config["PluginStepInfo"] = "<Steps />";
            config["WorkflowActivityStepInfo"] = "<Steps />";
            service.Create(config);

            TraceHelper.LogMessage("Example message", service, "Program.Main");
            Console.WriteLine("LogMessage passed back nothing");

            TraceHelper.LogWarning("Example warning", service, "Program.Main");
            Console.WriteLine("LogWarning passed back nothing");

            // The outer catch shows the exception LogError passes back, which the tests expect it
            // to throw.
            try
            {
                try
                {
                    throw new InvalidOperationException("Example error", new ArgumentException("Example inner error"));
                }
                catch (InvalidOperationException ex)
                {
                    TraceHelper.LogError(ex, service, sourceMethod: "Program.Main");
                }
            }
            catch (Exception passedBack)
            {
                Console.WriteLine("LogError passed back: {0}", passedBack.Message);
            }

            try
            {
                // The fault carries an inner fault, whose message the tests expect in the logged
                // error.
                var fault = new OrganizationServiceFault { Message = "Example fault", InnerFault = new OrganizationServiceFault { Message = "Example inner fault" } };
                try
                {
                    throw new FaultException<OrganizationServiceFault>(fault, new FaultReason(fault.Message));
                }
                catch (FaultException<OrganizationServiceFault> ex)
                {
                    TraceHelper.LogError(ex, service, sourceMethod: "Program.Main");
                }
            }
            catch (Exception passedBack)
            {
                Console.WriteLine("LogError (fault) passed back: {0}", passedBack.Message);
            }

            var tries = 0;
            // The first run throws and the second succeeds, so the give-up callback is not reached
            // with MaxRetryCount 2.
            RetryUtility.Retry(
                () =>
                {
                    if (++tries == 1)
                    {
                        throw new InvalidOperationException("First try fails");
                    }

                    Console.WriteLine("Retry: the action succeeded on try {0}", tries);
                },
                0,
                ex => Console.WriteLine("Retry gave up: {0}", ex.Message));
        }
    }
}
