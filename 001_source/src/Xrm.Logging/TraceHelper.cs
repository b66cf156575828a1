using System;
using System.Linq;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace Xrm.Logging
{
    /// <summary>
    /// Provides helper methods to log various type of errors. It provides method to log a general error,
    /// error while CRM executing the plugins, error while executing a workflow.
    /// </summary>
    public static class TraceHelper
    {
        /// <summary>
        /// Logs general error occured while executing CRM code from client side
        /// </summary>
        /// <param name="ex">Exception object while executing CRM code</param>
        /// <param name="service">Crm organization service instance referance</param>
        /// <param name="trace">Handles to the tracing service in Dynamics CRM. Obtain an instance of this interface in your plug-in or workflow
        /// activity by retrieving from IPluginExecutionContext</param>
        /// <param name="sourceMethod">Code block from which this logger is called</param>
        /// <param name="context">Plugin exection context which caused this error while executing. If sourceMethod is already set,
        /// pass null for this parameter</param>
        /// <param name="workflowContext">Work flow context which caused this error while executing. If sourceMethod is already set,
        /// pass null for this parameter</param>
        /// <param name="eventHandlerType">Represents event handler type by which it is normally represented.
        /// If workflowContext or pluginContext is not null, it can be set to null. Normally used if this logger is called from inside forms</param>
        /// <param name="customErrorMessage">Custom message to log or display</param>
        /// <param name="passExceptionToUser">True to rethrow the exception to client side</param>
        public static void LogError(Exception ex,
                                            IOrganizationService service,
                                            ITracingService trace = null,
                                            string sourceMethod = null,
                                            IPluginExecutionContext context = null,
                                            IWorkflowContext workflowContext = null,
                                            Type eventHandlerType = null,
                                            string customErrorMessage = null,
                                            bool passExceptionToUser = true)
        {
            CrmHelper.CrmService = service;
            var configEntity = CrmHelper.ConfigEntity;

            if (configEntity != null && configEntity.GetAttributeValue<bool>(Resource.CrmResources.LoggingEnabledAttributeName))
            {
                var logger = LoggerBase.GetLogger(configEntity);
                SetLoggerProperties(logger, ex, null, null, CrmValues.MessageType.Error, sourceMethod, context,
                                    workflowContext, trace, eventHandlerType, customErrorMessage, passExceptionToUser);
                logger.Log();
            }
        }

        /// <summary>
        /// Logs error occured while executing CRM code from client side
        /// </summary>
        /// <param name="faultEx">CRM fault exception object while executing CRM code</param>
        /// <param name="service">Crm organization service instance referance</param>
        /// <param name="trace">Handles to the tracing service in Dynamics CRM. Obtain an instance of this interface in your plug-in or workflow
        /// activity by retrieving from IPluginExecutionContext</param>
        /// <param name="sourceMethod">Code block from which this logger is called</param>
        /// <param name="context">Plugin exection context which caused this error while executing. If sourceMethod is already set,
        /// pass null for this parameter</param>
        /// <param name="workflowContext">Work flow context which caused this error while executing. If sourceMethod is already set,
        /// pass null for this parameter</param>
        /// <param name="eventHandlerType">Represents event handler type by which it is normally represented.
        /// If workflowContext or pluginContext is not null, it can be set to null. Normally used if this logger is called from inside forms</param>
        /// <param name="customErrorMessage">Custom message to log or display</param>
        /// <param name="passExceptionToUser">True to rethrow the exception to client side</param>
        public static void LogError(FaultException<OrganizationServiceFault> faultEx,
                                            IOrganizationService service,
                                            ITracingService trace = null,
                                            string sourceMethod = null,
                                            IPluginExecutionContext context = null,
                                            IWorkflowContext workflowContext = null,
                                            Type eventHandlerType = null,
                                            string customErrorMessage = null,
                                            bool passExceptionToUser = true)
        {
            CrmHelper.CrmService = service;
            var configEntity = CrmHelper.ConfigEntity;

            if (configEntity != null && configEntity.GetAttributeValue<bool>(Resource.CrmResources.LoggingEnabledAttributeName))
            {
                var logger = LoggerBase.GetLogger(configEntity);
                SetLoggerProperties(logger, null, faultEx, null, CrmValues.MessageType.Error, sourceMethod,
                                    context, workflowContext, trace, eventHandlerType, customErrorMessage, passExceptionToUser);
                logger.Log();
            }
        }

        /// <summary>
        /// Logs warning message
        /// </summary>
        /// <param name="message">Indicates warning message to log</param>
        /// <param name="service">Crm organization service instance reference</param>
        /// <param name="sourceMethod">Code block from which this logger is called</param>
        /// <param name="eventHandlerType">Represents event handler type by which it is normally represented.
        /// If workflowContext or pluginContext is not null, it can be set to null. Normally used if this logger is called from inside forms</param>
        /// <param name="pluginContext">Plugin exection context. If sourceMethod is already set,
        /// pass null for this parameter</param>
        /// <param name="workflowContext">Work flow context. If sourceMethod is already set,
        /// pass null for this parameter</param>
        public static void LogWarning(string message,
                                              IOrganizationService service,
                                              string sourceMethod = null,
                                              Type eventHandlerType = null,
                                              IPluginExecutionContext pluginContext = null,
                                              IWorkflowContext workflowContext = null)
        {
            CrmHelper.CrmService = service;
            var configEntity = CrmHelper.ConfigEntity;

            if (configEntity != null && configEntity.GetAttributeValue<bool>(Resource.CrmResources.LoggingEnabledAttributeName))
            {
                var logger = LoggerBase.GetLogger(configEntity);
                SetLoggerProperties(logger, null, null, message, CrmValues.MessageType.Warning, sourceMethod,
                                    pluginContext, workflowContext, null, eventHandlerType, null, false);
                logger.Log();
            }
        }

        /// <summary>
        /// Logs a normal message
        /// </summary>
        /// <param name="message">Normal message to log</param>
        /// <param name="service">Crm organization service instance reference</param>
        /// <param name="sourceMethod">Code block from which this logger is called</param>
        /// <param name="eventHandlerType">Represents event handler type by which it is normally represented.
        /// If workflowContext or pluginContext is not null, it can be set to null. Normally used if this logger is called from inside forms</param>
        /// <param name="pluginContext">Plugin exection context. If sourceMethod is already set,
        /// pass null for this parameter</param>
        /// <param name="workflowContext">Work flow context. If sourceMethod is already set,
        /// pass null for this parameter</param>
        public static void LogMessage(string message,
                                              IOrganizationService service,
                                              string sourceMethod = null,
                                              Type eventHandlerType = null,
                                              IPluginExecutionContext pluginContext = null,
                                              IWorkflowContext workflowContext = null)
        {
            CrmHelper.CrmService = service;
            var configEntity = CrmHelper.ConfigEntity;

            if (configEntity != null && configEntity.GetAttributeValue<bool>(Resource.CrmResources.LoggingEnabledAttributeName))
            {
                var logger = LoggerBase.GetLogger(configEntity);
                SetLoggerProperties(logger, null, null, message, CrmValues.MessageType.Message, sourceMethod,
                                    pluginContext, workflowContext, null, eventHandlerType, null, false);
                logger.Log();
            }
        }

        internal static void SetLoggerProperties(LoggerBase logger, Exception ex,
                                FaultException<OrganizationServiceFault> faultEx, string message,
                                CrmValues.MessageType messageType, string methodSource,
                                IPluginExecutionContext context, IWorkflowContext workflowContext, ITracingService trace,
                                Type eventHandlerType, string customErrorMessage, bool passExceptionToUser)
        {
            logger.Exception = ex;
            logger.FaultException = faultEx;
            logger.Message = message;
            logger.MessageType = messageType;
            logger.PluginContext = context;
            logger.WorkflowContext = workflowContext;
            logger.Trace = trace;
            logger.EventHandler = eventHandlerType;
            logger.CustomErrorMessage = customErrorMessage;
            logger.PassExceptionToUser = passExceptionToUser;
            logger.MethodSource = methodSource;
        }
    }
}
