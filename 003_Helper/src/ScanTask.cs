using AvSrvEngine;
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using System;

namespace Helper
{
	/// <summary>
	/// Holds scan scheduler data
	/// </summary>
	public class ScanTask
	{
		/// <summary>
		/// Sets if the schedule is enabled/disabled.
		/// </summary>
		public bool Enabled = true;

		/// <summary>
		/// Determines what setting to perform, Quick, Full or Custom scan.
		/// </summary>
		public ScanType ScanType;
		/// <summary>
		/// A DateTime on which we want a task to be performed
		/// </summary>
		public DateTime StartDt;

		/// <summary>
		/// A task ID
		/// </summary>
		public int ScheduleID;

		/// <summary>
		/// Executing file path
		/// </summary>
		public string RunPath;

		/// <summary>
		/// The executing task arguments
		/// </summary>
		public string Arguments;
		/// <summary>
		/// There is one flag per weekday. All start false, and nothing here requires at least one
		/// to be set.
		/// </summary>
		public bool Sunday;
		public bool Monday;
		public bool Tuesday;
		public bool Wednesday;
		public bool Thursday;
		public bool Friday;
		public bool Saturday;

		/// <summary>
		/// The special schedule ID used to indicate whom to scan.
		/// </summary>
		public Guid Guid;

		/// <summary>
		/// Scan task name
		/// </summary>
		public string TaskName => string.Format("{0}{1}", ScheduledTasks.ScanTaskNamePrefix, this.ScheduleID);

		/// <summary>
		/// Creates a scan task
		/// </summary>
		/// <param name="forceFullScan">Force the scan type to Full scan</param>
		public ScanTask(bool forceFullScan=false)
		{
			if (forceFullScan == true)
			{
				this.ScanType = new ScanType(ScanTypes.FullScan);
				// Without forceFullScan the constructor leaves ScanType and Arguments null and
				// Guid empty. Only this path fills them, building the argument from Guid.Empty.
				this.Arguments = "-scan:" + Guid.Empty.ToString();
			}
		}

	} // class ScanTask
}
