// Stand-in for the CRM SDK's workflow assembly (Microsoft.Xrm.Sdk.Workflow), which no package
// registry serves here. It holds only what Xrm.Logging calls: the workflow execution context.
namespace Microsoft.Xrm.Sdk.Workflow
{
    /// <summary>
    /// The execution context that CRM hands a custom workflow activity.
    /// </summary>
    public interface IWorkflowContext : IExecutionContext
    {
        /// <summary>
        /// Gets the name of the workflow stage that is running.
        /// </summary>
        string StageName { get; }
    }
}
