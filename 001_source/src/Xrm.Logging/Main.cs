/*
 * Logs errors and messages from Dynamics CRM plugins, custom workflow activities and general code,
 * driven by one configuration record read through the static CrmHelper.CrmService.
 * LoggerBase.GetLogger reads that record's logging-type option set and builds a matching logger.
 * The caller then fills in the logger's context, exception and message properties and calls Log.
 * Log asks CrmHelper for formatted text, writes it to a destination such as a CRM record or the
 * Windows event log, and for errors hands control to ThrowFaultToCaller. Per-step XML in the same
 * record decides whether plugin and workflow output is formatted at all, and RetryUtility takes
 * its retry count and interval from that record too. CrmService must therefore be set before any
 * of these members read CrmHelper.ConfigEntity.
 */
namespace Xrm.Logging
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Workflow;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.Linq;
    using System.ServiceModel;
    using System.Threading;
    using System.Web;
    using System.Xml.Linq;
    using Xrm.Logging.Resource;

    /// <summary>
    /// Retry utility class.
    /// </summary>
    public static class RetryUtility
    {
        #region Methods - Retry and overriden methods

        /// <summary>
        /// Action to be retried on failure.
        /// </summary>
        /// <param name="action">Action delegate.</param>
        /// <param name="currentRetryCount">Retry attempt count number.</param>
        /// <param name="failureAction">Action to perform on failure after maximum retries.</param>
        public static void Retry(Action action, int currentRetryCount, Action<Exception> failureAction)
        {
            // Holds the exception from the last permitted attempt. It stays null when the loop
            // never runs, so a starting count above MaxRetryCount skips the action entirely and
            // passes null to failureAction.
            Exception internalException = null;
            // A null action does nothing: neither the action nor failureAction is called.
            if (action != null)
            {
                // Retry only for the number of times specified in settings entity
                while (currentRetryCount <= CrmHelper.MaxRetryCount)
                {
                    // MaxRetryCount and RetryInterval are properties that are read anew on every
                    // pass, so each pass may read CrmHelper.ConfigEntity again.
                    try
                    {
                        // Returning right after the call ends retrying on the first success, and
                        // failureAction is not called.
                        action();
                        return; // successfull
                    }
                    catch (Exception ex)
                    {
                        // Attempts are numbered from the caller's starting count up to
                        // MaxRetryCount inclusive. With MaxRetryCount 3 and a start of 0, up to
                        // four calls happen. Failures at counts 0, 1 and 2 sleep for
                        // RetryInterval, and a failure at 3 is kept for failureAction without
                        // sleeping.
                        if (currentRetryCount != CrmHelper.MaxRetryCount)
                        {
                            Thread.Sleep(CrmHelper.RetryInterval);
                        }
                        else
                        {
                            // Only the exception from the final permitted attempt is kept; earlier
                            // failures are swallowed after their pause.
                            internalException = ex;
                        }
                    }

                    currentRetryCount++;
                }

                // Reached only after every attempt has failed, because a success returns early.
                // The exception passed in may be null when no attempt ran.
                if (failureAction != null)
                {
                    failureAction(internalException);
                }
            }
        }

        /// <summary>
        /// Method to be retried on failure.
        /// </summary>
        /// <typeparam name="T">Type of return value of function.</typeparam>
        /// <param name="method">User function that needs to be executed and retried on exception.</param>
        /// <param name="currentRetryCount">Retry attempt count number.</param>
        /// <param name="failureAction">Method to invoke on failure.</param>
        /// <returns>Return a value from user function.</returns>
        public static T Retry<T>(Func<T> method, int currentRetryCount, Action<Exception> failureAction)
        {
            // default(T) is what the caller gets back when method is null, when the starting count
            // already exceeds MaxRetryCount, or when every attempt throws and failureAction
            // returns normally.
            T returnObject = default(T);

            if (method == null)
            {
                return returnObject;
            }

            // Retry only for the number of times specified in settings entity
            while (currentRetryCount <= CrmHelper.MaxRetryCount)
            {
                try
                {
                    // Get the return object from user function.
                    returnObject = method();
                    return returnObject;
                }
                catch (Exception ex)
                {
                    // Counting matches the Action overload. Here, though, failureAction is invoked
                    // inside the catch on the last attempt rather than after the loop.
                    if (currentRetryCount != CrmHelper.MaxRetryCount)
                    {
                        Thread.Sleep(CrmHelper.RetryInterval);
                    }
                    else
                    {
                        // If failureAction throws, as OnRetryFailure does, that exception leaves
                        // Retry at once. If it returns, the loop ends and default(T) comes back.
                        if (failureAction != null)
                        {
                            failureAction(ex);
                        }
                    }
                }

                currentRetryCount++;
            }

            // Reached only when no attempt succeeded. Unlike the Action overload, failureAction is
            // not called when the loop body never ran.
            return returnObject;
        }
        #endregion
    }

    /// <summary>
    /// Logger base for all other loggers.
    /// </summary>
    internal abstract class LoggerBase
    {
        #region Constructor and Defines

        /// <summary>
        /// Raw logging XML from the configuration record, stored as given. EventLogger's
        /// constructor parses its own argument through ParseLoggingInfo rather than this field.
        /// </summary>
        private string logInfo;
        private Exception exception;
        /// <summary>
        /// Used for service faults instead of, or alongside, Exception. CrmHelper formats it by
        /// walking Detail.InnerFault rather than InnerException.
        /// </summary>
        private FaultException<OrganizationServiceFault> faultEx;
        private CrmValues.CrmTypes crmType;
        private IPluginExecutionContext pluginContext;
        private IWorkflowContext workflowContext;
        private ITracingService trace;
        /// <summary>
        /// Type of the plugin or workflow class doing the logging. Its FullName is matched against
        /// the EventHandler and TypeName attributes of the step XML, and the literal "&lt;Not
        /// Specified&gt;" is used when it is null.
        /// </summary>
        private Type eventHandlerType;
        private string customErrorMessage;
        private string message;
        /// <summary>
        /// When true, ThrowFaultToCaller throws after an error is logged. When false, errors are
        /// recorded and execution continues.
        /// </summary>
        private bool passExceptionToUser;
        private string sourceMethod;
        /// <summary>
        /// Chooses between error formatting (GetErrorMessage) and plain formatting (GetMessage) in
        /// each Log implementation. None, Warning and Message all take the plain path.
        /// </summary>
        private CrmValues.MessageType messageType;

        /// <summary>
        /// Reads destination settings out of the logging XML; an implementation may ignore it when
        /// its settings come from elsewhere.
        /// </summary>
        internal abstract void ParseLoggingInfo(string loggingInfo);
        /// <summary>
        /// Formats and writes the current state of this instance. For Error messages, the CRM and
        /// event log implementations end by calling ThrowFaultToCaller, which may throw.
        /// </summary>
        internal abstract void Log();

        /// <summary>
        /// Initializes a new instance of the <see cref="LoggerBase"/> class.
        /// </summary>
        /// <param name="loggingInfo">Information used to log.</param>
        /// <param name="crmType">CRM Type identified.</param>
        internal LoggerBase(string loggingInfo, int crmType)
        {
            this.logInfo = loggingInfo;

            // The integer comes from CrmValues.GetCrmTypeFromString, so 1 maps to Office365 and 2
            // to OnPremise. The cast itself accepts any number without checking it.
            this.crmType = (CrmValues.CrmTypes)crmType;
        }

        /// <summary>
        /// Object to be used for lock, do not lock this!
        /// </summary>
        protected static readonly object LockObject = new object();
        #endregion

        #region Properties
        /// <summary>
        /// Property for the exception.
        /// </summary>
        protected internal Exception Exception
        {
            get { return this.exception; }
            set { this.exception = value; }
        }

        /// <summary>
        /// Property for the fault exception.
        /// </summary>
        protected internal FaultException<OrganizationServiceFault> FaultException
        {
            get { return this.faultEx; }
            set { this.faultEx = value; }
        }

        /// <summary>
        /// Property for the CRM type.
        /// </summary>
        protected internal CrmValues.CrmTypes CrmType
        {
            get { return this.crmType; }
            set { this.crmType = value; }
        }

        /// <summary>
        /// Property for the Message type.
        /// </summary>
        protected internal CrmValues.MessageType MessageType
        {
            get { return this.messageType; }
            set { this.messageType = value; }
        }

        /// <summary>
        /// Property for the plugin context.
        /// </summary>
        protected internal IPluginExecutionContext PluginContext
        {
            get { return this.pluginContext; }
            set { this.pluginContext = value; }
        }

        /// <summary>
        /// Property for the workflow context.
        /// </summary>
        protected internal IWorkflowContext WorkflowContext
        {
            get { return this.workflowContext; }
            set { this.workflowContext = value; }
        }

        /// <summary>
        /// Property for tracing service.
        /// </summary>
        protected internal ITracingService Trace
        {
            get { return this.trace; }
            set { this.trace = value; }
        }

        /// <summary>
        /// Property for the logger type.
        /// </summary>
        protected internal Type EventHandler
        {
            get { return this.eventHandlerType; }
            set { this.eventHandlerType = value; }
        }

        /// <summary>
        /// Property for the custom error message.
        /// </summary>
        protected internal string CustomErrorMessage
        {
            get { return this.customErrorMessage; }
            set { this.customErrorMessage = value; }
        }

        /// <summary>
        /// Property for the message to be logged.
        /// </summary>
        protected internal string Message
        {
            get { return this.message; }
            set { this.message = value; }
        }

        /// <summary>
        /// Property for pass exception to user.
        /// </summary>
        protected internal bool PassExceptionToUser
        {
            get { return this.passExceptionToUser; }
            set { this.passExceptionToUser = value; }
        }

        /// <summary>
        /// Property for retrieving method source.
        /// </summary>
        protected internal string MethodSource
        {
            get { return this.sourceMethod; }
            set { this.sourceMethod = value; }
        }

        #endregion

        #region Factory to set appropriate logger
        /// <summary>
        /// Factory method to set an appropriate logging object based on the configuration entity.
        /// </summary>
        /// <param name="configEntity">Configuration entity from CRM.</param>
        /// <returns>Return a derived class of type <see cref="LoggerBase"/>.</returns>
        internal static LoggerBase GetLogger(Entity configEntity)
        {
            // logging type.
            var loggingType = configEntity.GetAttributeValue<OptionSetValue>(CrmResources.ConfigEntityLoggingTypeAttributeName).Value;

            // getting loginfo XML
            var logInfo = configEntity.GetAttributeValue<string>(CrmResources.LogInfoAttributeName);

            // CRM instance type.
            var crmType = CrmValues.GetCrmTypeFromString(configEntity.GetAttributeValue<string>(CrmResources.CrmTypeAttributeName));

            // Option set values map to destinations: 1 is a CRM record written through
            // CrmHelper.CrmService, 2 FileLogger, 3 EventLogger and 4 DatabaseLogger. Any other
            // value yields null, which callers must check before calling Log. The logging-type
            // attribute must be present, because its Value is read directly.
            LoggerBase logger = null;

            if (loggingType.Equals(2))
            {
                logger = new FileLogger(logInfo, crmType);
            }
            else if (loggingType.Equals(3))
            {
                logger = new EventLogger(logInfo, crmType);
            }
            else if (loggingType.Equals(4))
            {
                logger = new DatabaseLogger(logInfo, crmType);
            }
            else if (loggingType.Equals(1))
            {
                // The CRM logger captures the CrmService reference current at this moment, so
                // later assignments to CrmHelper.CrmService do not reach it.
                logger = new CrmLogger(logInfo, crmType, CrmHelper.CrmService);
            }
            else
            {
                logger = null;
            }

            return logger;
        }
        #endregion
    }

    /// <summary>
    /// Crm Helper class.
    /// </summary>
    internal class CrmHelper
    {
        #region Members

        /// <summary>
        /// Cached configuration record; ConfigEntity queries CRM whenever this is null.
        /// </summary>
        private static Entity configEntity;

        #endregion

        #region Properties
        /// <summary>
        /// Gets or sets and returns an instance of <see cref="IOrganizationService"/>.
        /// </summary>
        internal static IOrganizationService CrmService { get; set; }

        /// <summary>
        /// Gets the setting entity from CRM.
        /// </summary>
        internal static Entity ConfigEntity
        {
            get
            {
                // Each read while the cache is empty issues a RetrieveMultiple through CrmService,
                // so CrmService must be set first. The result is null when no configuration record
                // exists.
                return configEntity ?? GetLoggingConfigurationEntity(CrmService);
            }
        }

        /// <summary>
        /// Gets maximum retry count.
        /// </summary>
        internal static int MaxRetryCount
        {
            get
            {
                // Get the Max retry count from setting entity.
                var retryCount = ConfigEntity.Attributes.SingleOrDefault(a => a.Key == CrmResources.MaxRetryCountAttributeName);

                // If not specified, use default retry count.
                if (retryCount.Equals(default(KeyValuePair<string, object>)))
                {
                    // When the retry count key is absent, SingleOrDefault returns the default
                    // pair, whose Key is null, and that is how a missing setting is detected. The
                    // fallback is parsed from the resource string using the invariant culture.
                    return int.Parse(CrmResources.RetryCountDefault, CultureInfo.InvariantCulture);
                }
                else
                {
                    // This is an unboxing cast, so the stored attribute must be a boxed int, such
                    // as a whole-number field; any other type throws InvalidCastException.
                    return (int)retryCount.Value;
                }
            }
        }

        /// <summary>
        /// Gets retry interval in seconds.
        /// </summary>
        internal static TimeSpan RetryInterval
        {
            get
            {
                var retryInt = ConfigEntity.Attributes.SingleOrDefault(a => a.Key == CrmResources.RetryIntervalAttributeName);

                if (retryInt.Equals(default(KeyValuePair<string, object>)))
                {
                    // If not specified, assume retry right away.
                    return TimeSpan.Zero;
                }
                else
                {
                    // The stored number is in whole seconds; for example, 5 gives a five-second
                    // pause between failed attempts in RetryUtility. It is unboxed as int, the
                    // same way as MaxRetryCount.
                    return TimeSpan.FromSeconds((int)retryInt.Value);
                }
            }
        }
        #endregion

        #region Methods - General methods that caters to errors and exceptions

        internal static CrmValues.CallerOrigin GetCallerType(LoggerBase logger)
        {
            // A plugin context wins over a workflow context when both are set. With neither set,
            // the caller is treated as general code.
            if (logger.PluginContext != null)
            {
                return CrmValues.CallerOrigin.Plugins;
            }
            else if (logger.WorkflowContext != null)
            {
                return CrmValues.CallerOrigin.Workflow;
            }
            else
            {
                return CrmValues.CallerOrigin.General;
            }
        }

        internal static bool GetLoggingStatusForPluginStep(LoggerBase logger)
        {
            var pluginStepInfo = ConfigEntity.GetAttributeValue<string>(CrmResources.PluginStepInfoAttributeName);
            // The step XML must parse, and its Step elements are compared on their Entity,
            // Message, Stage and EventHandler attributes. A Step lacking an attribute that the &&
            // chain reaches makes the lookup throw, and two matching Steps make SingleOrDefault
            // throw InvalidOperationException.
            var pluginStepValues = XElement.Parse(pluginStepInfo);

            // The first pass matches entity, message, stage and handler exactly. Stage is compared
            // as an invariant-culture string, so a context stage of 40 only matches Stage="40".
            var pluginStep = pluginStepValues.Descendants("Step").SingleOrDefault(s => s.Attribute("Entity").Value == logger.PluginContext.PrimaryEntityName
                && s.Attribute("Message").Value == logger.PluginContext.MessageName
                && s.Attribute("Stage").Value == logger.PluginContext.Stage.ToString(CultureInfo.InvariantCulture)
                && s.Attribute("EventHandler").Value == (logger.EventHandler == null ? "<Not Specified>" : logger.EventHandler.FullName));

            // Null here means no Step matched on all four attributes.
            if (pluginStep == null)
            {
                // The second pass drops the entity condition, so one Step entry can cover a
                // message, stage and handler for every entity.
                pluginStep = pluginStepValues.Descendants("Step").SingleOrDefault(s => s.Attribute("Message").Value == logger.PluginContext.MessageName
                    && s.Attribute("Stage").Value == logger.PluginContext.Stage.ToString(CultureInfo.InvariantCulture)
                    && s.Attribute("EventHandler").Value == (logger.EventHandler == null ? "<Not Specified>" : logger.EventHandler.FullName));
            }

            if (pluginStep == null)
            {
                // Plugin not specified, assume logging from all plugins is allowed..
                return true;
            }

            // A matching Step gives false, so listed steps are excluded from logging and every
            // unlisted step is logged.
            return false;
        }

        internal static bool GetLoggingStatusForWorkflowStep(LoggerBase logger)
        {
            var workflowStepInfo = ConfigEntity.GetAttributeValue<string>(CrmResources.WorkflowStepInfoAttributeName);
            var workflowStepValues = XElement.Parse(workflowStepInfo);

            // Only the TypeName attribute is compared. A workflow whose handler FullName appears
            // as a Step is excluded. A null EventHandler matches a Step whose TypeName is the
            // literal "<Not Specified>".
            var workflowStep = workflowStepValues.Descendants("Step").SingleOrDefault(s => s.Attribute("TypeName").Value == (logger.EventHandler == null ? "<Not Specified>" : logger.EventHandler.FullName));

            if (workflowStep == null)
            {
                // Workflow not specified, assume logging from all workflows is allowed..
                return true;
            }

            return false;
        }

        internal static string GetCompleteErrorMessage(Exception ex)
        {
            // Builds nested XML in which each inner exception's Error element sits inside its
            // parent's Error. For an exception A wrapping B, the result is an Errors root holding
            // an Error with A's message, and that Error holds a child Error with B's message.
            var errors = new XElement("Errors");
            var error = new XElement("Error");
            var message = new XElement("Message");

            // Message text is HTML-encoded before being set, whereas the fault overload below
            // stores it as is.
            message.Value = HttpUtility.HtmlEncode(ex.Message);
            error.Add(message);
            errors.Add(error);

            // Walks InnerException until it is null. Advancing error each pass makes the next
            // level nest one deeper.
            while (ex.InnerException != null)
            {
                var inError = new XElement("Error");

                message = new XElement("Message");

                message.Value = HttpUtility.HtmlEncode(ex.InnerException.Message);
                inError.Add(message);
                error.Add(inError);
                error = inError;

                ex = ex.InnerException;
            }

            return errors.ToString();
        }

        internal static string GetCompleteErrorMessage(FaultException<OrganizationServiceFault> ex)
        {
            var errors = new XElement("Errors");
            var error = new XElement("Error");
            var message = new XElement("Message");

            // Fault messages are stored without HTML encoding.
            message.Value = ex.Message;
            error.Add(message);
            errors.Add(error);

            // Follows OrganizationServiceFault.InnerFault rather than InnerException and nests
            // each fault's Message in the same way. ex.Detail must not be null, because it is
            // dereferenced here.
            var innerFault = ex.Detail.InnerFault;
            while (innerFault != null)
            {
                var inError = new XElement("Error");

                message = new XElement("Message");

                message.Value = innerFault.Message;
                inError.Add(message);
                error.Add(inError);
                error = inError;

                innerFault = innerFault.InnerFault;
            }

            return errors.ToString();
        }

        internal static void ThrowFaultToCaller(LoggerBase logger)
        {
            // Does nothing unless PassExceptionToUser is set. When it is set, tracing happens
            // before throwing, so the trace records every chain that is present even though only
            // one text reaches the caller.
            if (logger.PassExceptionToUser)
            {
                // Write to trace as well.
                if (logger.Trace != null)
                {
                    if (logger.Exception != null)
                    {
                        logger.Trace.Trace(GetCompleteErrorMessage(logger.Exception));
                    }

                    if (logger.FaultException != null)
                    {
                        logger.Trace.Trace(GetCompleteErrorMessage(logger.FaultException));
                    }
                }

                // If custom error message specified, then obviously use it.
                if (!string.IsNullOrEmpty(logger.CustomErrorMessage))
                {
                    // Plugin callers get InvalidPluginExecutionException with
                    // OperationStatus.Failed, while workflow and general callers get a plain
                    // Exception carrying the same text.
                    if (logger.PluginContext != null)
                    {
                        throw new InvalidPluginExecutionException(OperationStatus.Failed, logger.CustomErrorMessage);
                    }
                    else
                    {
                        throw new Exception(logger.CustomErrorMessage);
                    }
                }
                else
                {
                    // Without a custom message, the thrown text is the nested error XML. Exception
                    // is checked before FaultException, so when both are set only the Exception
                    // chain is thrown. With neither set and no custom message, the method returns
                    // without throwing.
                    if (logger.Exception != null)
                    {
                        if (logger.PluginContext != null)
                        {
                            throw new InvalidPluginExecutionException(OperationStatus.Failed, GetCompleteErrorMessage(logger.Exception));
                        }
                        else
                        {
                            throw new Exception(GetCompleteErrorMessage(logger.Exception));
                        }
                    }

                    if (logger.FaultException != null)
                    {
                        if (logger.PluginContext != null)
                        {
                            throw new InvalidPluginExecutionException(OperationStatus.Failed, GetCompleteErrorMessage(logger.FaultException));
                        }
                        else
                        {
                            throw new Exception(GetCompleteErrorMessage(logger.FaultException));
                        }
                    }
                }
            }
        }
        #endregion

        #region Methods - Decide if logging has to be in Async mode

        private static bool IsAsynchronous(LoggerBase logger)
        {
            // If caller is workflow and not running in transaction (cannot be async)
            if (logger.WorkflowContext != null && !logger.WorkflowContext.IsInTransaction)
            {
                // A workflow outside a transaction counts as asynchronous before any plugin state
                // is examined.
                return true;
            }

            // If caller is post create, post update or post delete, then log in async mode.
            else if (logger.PluginContext != null && !logger.PluginContext.IsInTransaction &&
                logger.PluginContext.Stage != 10)
            {
                // A plugin counts only when it is outside a transaction and its Stage is anything
                // other than 10. Every other case falls through to false.
                return true;
            }

            return false;
        }
        #endregion

        #region Methods - Set Templates

        /// <summary>
        /// Gets the error message to be logged.
        /// </summary>
        /// <param name="logger">Logger holding the error to log.</param>
        internal static string GetErrorMessage(LoggerBase logger)
        {
            // Caller origin decides which context fields fill the template and whether a step
            // filter applies. General callers are never filtered.
            var callerType = GetCallerType(logger);

            string message = null;

            switch (callerType)
            {
                case CrmValues.CallerOrigin.Plugins:
                    {
                        // A filtered-out step leaves message null, which both shown loggers treat
                        // as nothing to write.
                        if (GetLoggingStatusForPluginStep(logger))
                        {
                            if (logger.FaultException != null)
                            {
                                // PluginErrorMessageFormat receives eleven arguments: time,
                                // entity, message name, stage, handler, two newlines, the error
                                // XML, two newlines and the stack trace. DateTime.Now.ToString()
                                // gives local time in the current culture.
                                message = string.Format(
                                CultureInfo.CurrentCulture,
                                CrmResources.PluginErrorMessageFormat,
                                DateTime.Now.ToString(),
                                logger.PluginContext.PrimaryEntityName,
                                logger.PluginContext.MessageName,
                                logger.PluginContext.Stage,
                                logger.EventHandler == null ? "<Not Specified>" : logger.EventHandler.FullName,
                                Environment.NewLine,
                                Environment.NewLine,
                                CrmHelper.GetCompleteErrorMessage(logger.FaultException),
                                Environment.NewLine,
                                Environment.NewLine,
                                logger.FaultException.StackTrace);
                            }

                            // Runs after the fault branch, so when both Exception and
                            // FaultException are set, the Exception text replaces the fault text.
                            if (logger.Exception != null)
                            {
                                message = string.Format(
                                CultureInfo.CurrentCulture,
                                CrmResources.PluginErrorMessageFormat,
                                DateTime.Now.ToString(),
                                logger.PluginContext.PrimaryEntityName,
                                logger.PluginContext.MessageName,
                                logger.PluginContext.Stage,
                                logger.EventHandler == null ? "<Not Specified>" : logger.EventHandler.FullName,
                                Environment.NewLine,
                                Environment.NewLine,
                                CrmHelper.GetCompleteErrorMessage(logger.Exception),
                                Environment.NewLine,
                                Environment.NewLine,
                                logger.Exception.StackTrace);
                            }
                        }
                    }

                    break;

                case CrmValues.CallerOrigin.Workflow:
                    {
                        // Workflow filtering compares only the handler type name.
                        if (GetLoggingStatusForWorkflowStep(logger))
                        {
                            if (logger.FaultException != null)
                            {
                                // Workflows reuse the plugin template, with the StageName string
                                // in place of the numeric Stage.
                                message = string.Format(
                                CultureInfo.CurrentCulture,
                                CrmResources.PluginErrorMessageFormat,
                                DateTime.Now.ToString(),
                                logger.WorkflowContext.PrimaryEntityName,
                                logger.WorkflowContext.MessageName,
                                logger.WorkflowContext.StageName,
                                logger.EventHandler == null ? "<Not Specified>" : logger.EventHandler.FullName,
                                Environment.NewLine,
                                Environment.NewLine,
                                CrmHelper.GetCompleteErrorMessage(logger.FaultException),
                                Environment.NewLine,
                                Environment.NewLine,
                                logger.FaultException.StackTrace);
                            }

                            if (logger.Exception != null)
                            {
                                message = string.Format(
                                CultureInfo.CurrentCulture,
                                CrmResources.PluginErrorMessageFormat,
                                DateTime.Now.ToString(),
                                logger.WorkflowContext.PrimaryEntityName,
                                logger.WorkflowContext.MessageName,
                                logger.WorkflowContext.StageName,
                                logger.EventHandler == null ? "<Not Specified>" : logger.EventHandler.FullName,
                                Environment.NewLine,
                                Environment.NewLine,
                                CrmHelper.GetCompleteErrorMessage(logger.Exception),
                                Environment.NewLine,
                                Environment.NewLine,
                                logger.Exception.StackTrace);
                            }
                        }
                    }

                    break;

                case CrmValues.CallerOrigin.General:
                    {
                        if (logger.FaultException != null)
                        {
                            // The general template receives five arguments: a newline, the error
                            // XML, two newlines and the stack trace, with no context details.
                            message = string.Format(
                            CultureInfo.CurrentCulture,
                            CrmResources.GeneralErrorMessageFormat,
                            Environment.NewLine,
                            CrmHelper.GetCompleteErrorMessage(logger.FaultException),
                            Environment.NewLine,
                            Environment.NewLine,
                            logger.FaultException.StackTrace);
                        }

                        // As in the other branches, Exception overrides FaultException when both
                        // are present.
                        if (logger.Exception != null)
                        {
                            message = string.Format(
                            CultureInfo.CurrentCulture,
                            CrmResources.GeneralErrorMessageFormat,
                            Environment.NewLine,
                            CrmHelper.GetCompleteErrorMessage(logger.Exception),
                            Environment.NewLine,
                            Environment.NewLine,
                            logger.Exception.StackTrace);
                        }
                    }

                    break;

                default:
                    {
                        // Do Nothing.
                    }

                    break;
            }

            // Null when a plugin or workflow step is filtered out, or when neither exception
            // property is set.
            return message;
        }

        internal static string GetMessage(LoggerBase logger, string message)
        {
            var callerType = GetCallerType(logger);

            string retMessage = null;

            switch (callerType)
            {
                case CrmValues.CallerOrigin.Plugins:
                    {
                        // Plugin and workflow messages obey the same step filters as errors, so a
                        // filtered step returns null.
                        if (GetLoggingStatusForPluginStep(logger))
                        {
                            // MessageFormat receives the handler name, MethodSource, two newlines
                            // and the caller's text. No format provider is passed, so the current
                            // culture applies. A null handler or source becomes "<Not Specified>".
                            retMessage = string.Format(
                                    CrmResources.MessageFormat,
                                    logger.EventHandler != null
                                        ? logger.EventHandler.FullName
                                        : "<Not Specified>",
                                    logger.MethodSource != null
                                        ? logger.MethodSource 
                                        : "<Not Specified>",
                                    Environment.NewLine,
                                    Environment.NewLine,
                                    message);
                        }
                    }

                    break;

                case CrmValues.CallerOrigin.Workflow:
                    {
                        if (GetLoggingStatusForWorkflowStep(logger))
                        {
                            retMessage = string.Format(
                                    CrmResources.MessageFormat,
                                    logger.EventHandler != null
                                        ? logger.EventHandler.FullName
                                        : "<Not Specified>",
                                    logger.MethodSource != null
                                        ? logger.MethodSource
                                        : "<Not Specified>",
                                    Environment.NewLine,
                                    Environment.NewLine,
                                    message);
                        }
                    }

                    break;

                case CrmValues.CallerOrigin.General:
                    {
                        // General callers bypass the step filters. A null message argument formats
                        // as an empty slot rather than throwing.
                        retMessage = string.Format(
                                CrmResources.MessageFormat,
                                    logger.EventHandler != null
                                        ? logger.EventHandler.FullName
                                        : "<Not Specified>",
                                    logger.MethodSource != null
                                        ? logger.MethodSource
                                        : "<Not Specified>",
                                Environment.NewLine,
                                Environment.NewLine,
                                message);
                    }

                    break;

                default:
                    {
                        // Do Nothing.
                    }

                    break;
            }

            // Null only when a plugin or workflow step is filtered out.
            return retMessage;
        }
        #endregion

        /// <summary>
        /// Throw to Parent/Caller.
        /// </summary>
        /// <param name="ex">Exception.</param>
        internal static void OnRetryFailure(Exception ex)
        {
            // Has the Action<Exception> shape that Retry takes as failureAction. Passing it makes
            // the final failure leave Retry as an exception instead of being swallowed.
            throw ex;
        }

        private static Entity GetLoggingConfigurationEntity(IOrganizationService service)
        {
            // All columns are requested with an empty filter, so every configuration record
            // matches and the first one returned is used. No ordering is set, so which record
            // comes first is up to the service.
            var columnSet = new ColumnSet(true);
            var reqQuery = new QueryExpression();
            reqQuery.ColumnSet = columnSet;
            reqQuery.EntityName = CrmResources.ConfigurationEntityLogicalName;
            reqQuery.Criteria = new FilterExpression();

            var ec = service.RetrieveMultiple(reqQuery);

            // Null when no configuration record exists; ConfigEntity passes that null on to its
            // callers.
            return ec.Entities.Count == 0 ? null : ec.Entities[0];
        }
    }

    /// <summary>
    /// CrmLogger class.
    /// </summary>
    internal class CrmLogger : LoggerBase
    {
        #region Constructor and Defines
        /// <summary>
        /// Service used to create log records; GetLogger supplies the CrmHelper.CrmService value
        /// current at construction.
        /// </summary>
        private IOrganizationService service;

        internal CrmLogger(string logInfo, int crmType, IOrganizationService service)
            : base(logInfo, crmType)
        {
            this.service = service;
        }

        internal IOrganizationService CrmService
        {
            get { return this.service; }
        }

        /// <summary>
        /// Settings come from the CRM record itself, so the logging XML is not read.
        /// </summary>
        internal override void ParseLoggingInfo(string logInfo)
        {
            // Log information from CRM.. nothing to do here.
        }

        #endregion

        #region Logging Methods

        internal override void Log()
        {
            var entity = new Entity(CrmResources.CrmErrorEntityLogicalName);

            // The Error type goes through GetErrorMessage using the exception properties. Every
            // other type formats the Message property through GetMessage. Either result may be
            // null for a filtered step.
            var messageToLog = this.MessageType == CrmValues.MessageType.Error ? CrmHelper.GetErrorMessage(this) : CrmHelper.GetMessage(this, this.Message);

            // If logging enabled, log it.
            if (!string.IsNullOrEmpty(messageToLog))
            {
                // Records are created only when formatting produced text, so step filters suppress
                // the write entirely.
                entity.Attributes["xrmlog_message"] = messageToLog;
                if (this.MessageType == CrmValues.MessageType.Error)
                {
                    // This branch is reached only when GetErrorMessage produced text, which
                    // requires Exception or FaultException to be set, so one of them is non-null.
                    // The fault stack trace wins when both are set.
                    entity.Attributes["xrmlog_stacktrace"] = this.FaultException != null ? this.FaultException.StackTrace : this.Exception.StackTrace;
                }

                // The message type is stored as its enum number in an option set: 1 for Error, 2
                // for Warning, 3 for Message.
                entity.Attributes["xrmlog_messagetype"] = new OptionSetValue((int)this.MessageType);
                // Local server time, the same clock the formatted error text uses.
                entity.Attributes["xrmlog_logtime"] = DateTime.Now;
                entity.Attributes["xrmlog_originatingmethod"] = this.MethodSource;

                // Create is issued before the error is rethrown, so the write is attempted even
                // when ThrowFaultToCaller throws afterwards.
                this.service.Create(entity);
            }

            // Errors reach ThrowFaultToCaller whether or not anything was written.
            if (this.MessageType == CrmValues.MessageType.Error)
            {
                CrmHelper.ThrowFaultToCaller(this);
            }
        }
        #endregion

        private void CreateEntity(object entity)
        {
            // The argument is cast directly, so anything other than an Entity throws
            // InvalidCastException.
            Entity newEntity = (Entity)entity;
            this.service.Create(newEntity);
        }
    }

    /// <summary>
    /// EventLogger class.
    /// </summary>
    internal class EventLogger : LoggerBase
    {
        #region Constructor and Defines
        /// <summary>
        /// Set from the EventLog XML, or defaulted in LogToEventLog on the first write.
        /// </summary>
        private string eventSource;
        private string eventLogName;
        private int eventId;

        /// <summary>
        /// Initializes a new instance of the <see cref="EventLogger"/> class.
        /// </summary>
        /// <param name="logInfo">XML string about events.</param>
        /// <param name="crmType">CRM type - online or on-premise.</param>
        internal EventLogger(string logInfo, int crmType)
            : base(logInfo, crmType)
        {
            //// Parse the logging information.
            this.ParseLoggingInfo(logInfo);
        }

        /// <summary>
        /// Gets and sets the event log name.
        /// </summary>
        internal string EventLogName
        {
            get { return this.eventLogName; }
            set { this.eventLogName = value; }
        }

        /// <summary>
        /// Gets and sets the event Source name.
        /// </summary>
        internal string EventSourceName
        {
            get { return this.eventSource; }
            set { this.eventSource = value; }
        }

        /// <summary>
        /// Gets and sets the event id.
        /// </summary>
        internal int EventId
        {
            get { return this.eventId; }
            set { this.eventId = value; }
        }

        /// <summary>
        /// Parse the logginginfo for fields.
        /// </summary>
        /// <param name="logInfo">XML from CRM.</param>
        internal override void ParseLoggingInfo(string logInfo)
        {
            // A root element named EventLog, in any letter case, supplies the name, source and id.
            // Any other root leaves them null and zero, so LogToEventLog's defaults apply. Null or
            // malformed XML makes XElement.Parse throw out of the constructor.
            var logginginfo = XElement.Parse(logInfo);
            if (logginginfo.Name.LocalName.Equals("EventLog", StringComparison.OrdinalIgnoreCase))
            {
                // Once the root matches, each child element must be present, because its Value is
                // read directly.
                this.EventLogName = logginginfo.Element("EventName").Value;
                this.EventSourceName = logginginfo.Element("EventSource").Value;
                // int.Parse uses the current culture. For example, an EventId element holding 100
                // sets EventId to 100, and non-numeric text throws FormatException.
                this.EventId = int.Parse(logginginfo.Element("EventId").Value);
            }
        }
        #endregion

        internal override void Log()
        {
            // The formatter is chosen the same way as in CrmLogger.Log; a null result means
            // nothing is written.
            var messageToLog = this.MessageType == CrmValues.MessageType.Error ? CrmHelper.GetErrorMessage(this) : CrmHelper.GetMessage(this, this.Message);
            this.LogToEventLog(messageToLog);
        }

        #region Logging Methods

        /// <summary>
        /// Logs to event logger.
        /// </summary>
        /// <param name="message">Message to log.</param>
        private void LogToEventLog(string message)
        {
            // If logging enabled, log it.
            if (!string.IsNullOrEmpty(message))
            {
                // Check if source exists and creates a new source if it does not already exists.
                this.EventSourceName = this.EventSourceName ?? "CrmLogger";
                // Defaults are written back to the properties, so later calls on this instance
                // reuse them.
                this.EventLogName = this.EventLogName ?? "Application";
                // A new source is registered against EventLogName. If the source already exists,
                // its existing registration is kept and EventLogName is not consulted.
                if (!EventLog.SourceExists(this.EventSourceName))
                {
                    EventLog.CreateEventSource(this.EventSourceName, this.EventLogName);
                }

                // Error and Warning map to the matching entry types; Message and None are written
                // as Information.
                if (this.MessageType == CrmValues.MessageType.Error)
                {
                    EventLog.WriteEntry(this.EventSourceName, message, EventLogEntryType.Error, this.EventId);
                }
                else if (this.MessageType == CrmValues.MessageType.Warning)
                {
                    EventLog.WriteEntry(this.EventSourceName, message, EventLogEntryType.Warning, this.EventId);
                }
                else
                {
                    EventLog.WriteEntry(this.EventSourceName, message, EventLogEntryType.Information, this.EventId);
                }
            }

            // Runs even when the message was empty, so filtered errors can still be thrown to the
            // caller.
            if (this.MessageType == CrmValues.MessageType.Error)
            {
                CrmHelper.ThrowFaultToCaller(this);
            }
        }
        #endregion
    }

    /// <summary>
    /// CRM easy references class.
    /// </summary>
    public static class CrmValues
    {
        #region Enums
        /// <summary>
        /// List of available CRM instance types.
        /// </summary>
        public enum CrmTypes
        {
            /// <summary>
            /// None - Default - unknown
            /// </summary>
            None = 0,

            /// <summary>
            /// Office 365 CRM.
            /// </summary>
            Office365,

            /// <summary>
            /// On-premise CRM.
            /// </summary>
            OnPremise,
        }

        /// <summary>
        /// List of available origins that can call this library.
        /// </summary>
        internal enum CallerOrigin
        {
            /// <summary>
            /// Plugins.
            /// </summary>
            Plugins = 1,

            /// <summary>
            /// Workflow.
            /// </summary>
            Workflow,

            /// <summary>
            /// Generic library call.
            /// </summary>
            General
        }

        /// <summary>
        /// Message type to log.
        /// </summary>
        public enum MessageType
        {
            /// <summary>
            /// None - default - if nothing is specified nothing happens..
            /// </summary>
            None = 0,

            /// <summary>
            /// Error.
            /// </summary>
            Error = 1,

            /// <summary>
            /// Warning.
            /// </summary>
            Warning = 2,

            /// <summary>
            /// Informational message.
            /// </summary>
            Message = 3
        }
        #endregion

        /// <summary>
        /// Only the exact lower-case string "onpremise" selects OnPremise. Any other value,
        /// including null or a differently cased spelling, yields Office365, so None is never
        /// returned here.
        /// </summary>
        internal static int GetCrmTypeFromString(string value)
        {
            if (value == "onpremise")
            {
                return (int)CrmTypes.OnPremise;
            }
            else
            {
                // default to O365.
                return (int)CrmTypes.Office365;
            }
        }
    }
}
