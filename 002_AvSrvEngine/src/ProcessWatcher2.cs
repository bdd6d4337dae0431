using System;
using System.Collections.Generic;
using System.Management;

namespace AvSrvEngine
{
    /// <summary>
    /// A single static WMI watcher serves all instances. The first constructor starts it and the
    /// last Dispose stops it.
    /// </summary>
    public class ProcessWatcher2 : IDisposable
    {
        public enum InstanceEvent
        {
            Created,
            Deleted,
            Modified,
            Operation,
            Unknown
        };

        public delegate void ProcessEvent(string name, string path, InstanceEvent ie);
        public event ProcessEvent ProcessChangedEvent;

        /// <summary>
        /// Shared by every instance and guarded by locker.
        /// </summary>
        private static ManagementEventWatcher watcher;
        private static List<ProcessWatcher2> listeners = new List<ProcessWatcher2>();
        private static object locker = new object();

        //http://msdn.microsoft.com/en-us/library/aa394372(VS.85).aspx
        //EventType isa "intrinsic event class";
        //extrinsic events = Win32 events WMI recieves as result of monitoring the system
        //create new extrinsic event
        //wmi core provider compiles the new extrinsic event and adds to CIM repository
        //then the event is exposed through consumer API
        //eg win32_processstarttrace, win32_proccessstoptrace
        //==rely on EventTrace.sys: http://msdn.microsoft.com/en-us/win7support/cc814215.aspx
        //querying, persistent query, notification query
        //notification queries are loosely tied to event queue
        // __instanceCreation
        //events are queued to wmi consumer query queue
        //notification queries are sent with GetEvents method (synchronous) or through a sink (asynchronous)
        //event ordering on consumer queue: oldest in time order; events from same generator on same window within
        //there are timing issues if two processes use same sink; one process might receive others events


        public ProcessWatcher2(string pol, string appName)
        {
            lock (locker)
            {
                // Only the first instance's pol and appName build the query. Later instances share
                // the running watcher, and their arguments are ignored until the last instance is
                // disposed.
                listeners.Add(this);
                if (watcher == null)
                {
                    Initialize(pol, appName);
                }
            }
        }

        public void Dispose()
        {
            lock (locker)
            {
                listeners.Remove(this);
                // Once the last listener leaves, the watcher is stopped and set to null, so the
                // next constructor builds a new query.
                if (listeners.Count == 0)
                {
                    if (watcher != null)
                    {
                        watcher.Stop();
                        watcher.Dispose();
                    }
                    watcher = null;
                }
            }
        }

        private static void Initialize(string pol, string appName)
        {
            WqlEventQuery q;
            ManagementScope scope = new ManagementScope("\\\\.\\root\\cimv2");
            // pol goes into WITHIN as the polling interval in seconds and is not escaped, so it
            // must be a plain number, e.g. "2" polls every two seconds.
            q = new WqlEventQuery(
                "SELECT *  FROM __InstanceOperationEvent WITHIN  " +
                        pol +
                        " WHERE TargetInstance ISA 'Win32_Process' " +
                        "   AND TargetInstance.Name = '" + EscapeWql(appName) + "'");

            watcher = new ManagementEventWatcher(scope, q);
            watcher.EventArrived += new EventArrivedEventHandler(OnEventArrived);
            watcher.Start();
        }

        /// <summary>
        /// Backslashes are doubled before quotes are escaped, so the backslash added for a quote is
        /// not doubled again: a'b becomes a\'b. Null is treated as an empty name.
        /// </summary>
        private static string EscapeWql(string value)
        {
            return (value ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
        }

        private static void OnEventArrived(object sender, EventArrivedEventArgs e)
        {
            // This is the concrete event class, such as creation or deletion, not the queried base
            // class.
            string eventType = e.NewEvent.ClassPath.ClassName;
            using (ManagementBaseObject targetInstance =
                (ManagementBaseObject)e.NewEvent["TargetInstance"])
            {
                string processName = (string)targetInstance.Properties["Name"].Value;
                string pathName = (string)targetInstance.Properties["ExecutablePath"].Value;
                // Stays Unknown for any class name not listed below.
                InstanceEvent instanceEvent = InstanceEvent.Unknown;

                // Handlers run while locker is held, so constructing or disposing a watcher on
                // another thread waits until every handler returns. They run over a copy of the
                // list, so a handler may dispose its own watcher.
                lock (locker)
                {
                    foreach (ProcessWatcher2 pr in listeners.ToArray())
                    {
                        switch (eventType)
                        {
                            case "__InstanceCreationEvent":
                                {
                                    instanceEvent = InstanceEvent.Created;
                                    break;
                                }
                            case "__InstanceDeletionEvent":
                                {
                                    instanceEvent = InstanceEvent.Deleted;
                                    break;
                                }
                            case "__InstanceModificationEvent":
                                {
                                    instanceEvent = InstanceEvent.Modified;
                                    break;
                                }
                            case "__InstanceOperationEvent":
                                {
                                    instanceEvent = InstanceEvent.Operation;
                                    break;
                                }

                        };
                        // if there are event listeners, notify them
                        
                        pr.ProcessChangedEvent?.Invoke(processName,pathName, instanceEvent);
                    }
                }
            }
        }

    }
}
