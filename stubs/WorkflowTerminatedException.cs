// Stand-in for the framework's System.Workflow.ComponentModel.WorkflowTerminatedException: Mono's
// System.Workflow.ComponentModel assembly holds no types, so the library references this one.
using System;

namespace System.Workflow.ComponentModel
{
	/// <summary>
	/// Reports that a workflow, here a data processor run, has been terminated.
	/// </summary>
	public class WorkflowTerminatedException : Exception
	{
		public WorkflowTerminatedException(string message) : base(message)
		{
		}
	}
}
