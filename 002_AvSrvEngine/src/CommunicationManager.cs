using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Threading;
using AvSrvEngine.Util;
namespace AvSrvEngine
{    
    public class CommunicationManager
    {
        public const string CommFailure = "CommFailure";

        /// <summary>
        /// The marker file lives in the application data folder. While it exists, ShouldRestart is
        /// true.
        /// </summary>
        private static readonly string ErrFilePath = Path.Combine(Setup.Installation.AppData, CommFailure);
        /// <summary>
        /// This is the object that will serve call back communications.
        /// Serveral clients could be subscribed which is why an ID is configured 
        /// to identify who is calling since the object is publicly static.
        /// </summary>
        public IServiceCallback Subscriber;
        /// <summary>
        /// This method confirms that a client is still using the callback object.
        /// If ever the client has experienced a communications issue, this will be false.
        /// Clients should test now after recovering from a fault.
        /// </summary>
        public ICommunicationObject CommunicationObject { get => (ICommunicationObject)Subscriber; }
        /// <summary>
        /// A null Subscriber makes CommunicationObject null. A Subscriber that is not an
        /// ICommunicationObject makes the cast throw.
        /// </summary>
        public bool IsOpen => CommunicationObject != null && Subscriber != null && CommunicationObject.State == CommunicationState.Opened;
        
        /// <summary>
        /// Static and set only by the parameterless constructor. The event handlers below write to
        /// whichever Log was assigned last.
        /// </summary>
        public static Log Log;

        public HashSet<IServiceCallback> subscribers = new HashSet<IServiceCallback>();
        public CommunicationManager(IServiceCallback subscriber)
        {
            Subscriber = subscriber;
        }
        public CommunicationManager()
        {
            Log = new Log(SavapiHelper.LogPath, Environment.UserInteractive);
        }
        /// <summary>
        /// When a client faults, the client service creates a temporary file.
        /// This property checks for the file and signals the need to restart the host.
        /// </summary>
        public static bool ShouldRestart => File.Exists(ErrFilePath);

        public static void Clear()
        {
            int tries = 10;
            // Up to 10 attempts with 55 ms pauses, about 0.55 s in all. It stops early once the
            // file is gone and can return with the file still present. Delete errors propagate.
            while (File.Exists(ErrFilePath) && tries-->0)
            {
                File.Delete(ErrFilePath);
                Thread.Sleep(55);
            }
        }
        public static void RestartHost()
        {
            CommandWatcher.CreateCommand("restart_host");
        }
        public void GetSubscriber(Guid guid, string greeting)
        {
            // Valid only inside a WCF operation, because OperationContext.Current is null
            // elsewhere.
            Subscriber = OperationContext.Current.GetCallbackChannel<IServiceCallback>();
            if(CommunicationObject != null){
                // Detached first, so a channel that subscribes again keeps one set of handlers.
                CommunicationObject.Opened -= CommunicationObject_Opened;
                CommunicationObject.Opening -= CommunicationObject_Opening;
                CommunicationObject.Closed -= CommunicationObject_Closed;
                CommunicationObject.Closing -= CommunicationObject_Closing;
                CommunicationObject.Faulted -= CommunicationObject_Faulted;
                CommunicationObject.Opened += CommunicationObject_Opened;
                CommunicationObject.Opening += CommunicationObject_Opening;
                CommunicationObject.Closed += CommunicationObject_Closed;
                CommunicationObject.Closing += CommunicationObject_Closing;
                CommunicationObject.Faulted += CommunicationObject_Faulted;
            }

            Console.WriteLine("Caller sent: " + greeting);
            Console.WriteLine("Session ID: " + OperationContext.Current.SessionId);
            Console.WriteLine("Waiting two seconds before returning call.");

            // Blocks the calling operation for two seconds before replying.
            Thread.Sleep(2000);
            String returnGreeting = "Service object " +
              this.GetHashCode() + " received: " + greeting + " guid: " +
              guid.ToString();
            Console.WriteLine("Sending back: " + returnGreeting);
            Subscriber?.Reply(returnGreeting);
        }
        void CommunicationObject_Faulted(object sender, EventArgs e)
        {
            // Faulted and Closed of the current channel both drop the subscriber, so IsOpen turns
            // false. Those of an earlier channel leave the current subscriber in place.
            if (ReferenceEquals(sender, Subscriber))
                Unsubscribe();
            Log.Write("CommunicationObject_Faulted", false);
        }
        void CommunicationObject_Closing(object sender, EventArgs e)
        {
            Log.Write("CommunicationObject_Closing", false);
        }
        void CommunicationObject_Closed(object sender, EventArgs e)
        {
            if (ReferenceEquals(sender, Subscriber))
                Unsubscribe();
            Log.Write("CommunicationObject_Closed", false);
        }
        void CommunicationObject_Opening(object sender, EventArgs e)
        {
            Log.Write("CommunicationObject_Opening", false);
        }
        void CommunicationObject_Opened(object sender, EventArgs e)
        {
            Log.Write("CommunicationObject_Opened", false);
        }

        /// <summary>
        /// This creates a temporary file that will signal the need the restart the host.
        /// Clients should call this when the communications object faults.
        /// </summary>
        public void ReportFailure()
        {
            // Retries every 100 ms until the file exists and does not return while creation keeps
            // failing.
            while (!File.Exists(ErrFilePath))
            {
                try
                {
                    File.WriteAllBytes(ErrFilePath, new byte[0]);
                }
                catch
                {
                    Thread.Sleep(100);
                }
            }
        }
        /// <summary>
        /// This waits for the host to acknowledge the error and restart and clear the error.
        /// Clients should call this method after seporting failure.
        /// </summary>
        /// <param name="timeoutInMs"></param>
        public void WaitForRepair(int timeoutInMs = -1)
        {
            // Counts 100 ms steps, e.g. 1000 ms gives 10 checks. Any positive value under 200
            // still waits one step. Zero or a negative value waits until the file is deleted.
            int timeForLoop = timeoutInMs / 100;
            while (File.Exists(ErrFilePath))
            {
                Thread.Sleep(100);
                if (timeoutInMs > 0)
                {
                    if ((timeForLoop -= 1) <= 0)
                    {
                        return;
                    }
                }
            }
        }
        /// <summary>
        /// When a client fauts, this method should be called to report and awaite the host restart.
        /// </summary>
        /// <param name="timeoutInMs"></param>
        public void ReportAndWait(int timeoutInMs=-1)
        {
            // The marker must exist before waiting; otherwise WaitForRepair returns at once.
            ReportFailure();
            WaitForRepair(timeoutInMs);
        }
        public void Unsubscribe()
        {
            Subscriber = null;
        }
    }
}
