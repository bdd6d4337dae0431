using System;

namespace SavapiNET
{
    /// <summary>
    /// Popagates actual status of function call which causes errors
    /// </summary>
    public class SavapiException : Exception
    {
        private string message;
        #region Constructor
        /// <summary>
        /// Savapi status
        /// </summary>
        /// <param name="status">Save status</param>
        public SavapiException(Status status)
        {
            // Message is built once here and returned by the Message override, so the base
            // Exception message is not used.
            Code = status;
            message = "Status: " + status.ToString();
        }
        /// <summary>
        /// Savapi status
        /// </summary>
        /// <param name="status">Save status</param>
        public SavapiException(string message, Status status)
        {
            Code = status;
            // No separator is inserted, so the caller's text runs straight into "Status: ".
            this.message = message + "Status: " + status.ToString();
        }
        #endregion Constructor

        /// <summary>
        /// Core Exception messages API function, which caused the failure
        /// </summary>
        public override string Message
        {
            get
            {
                return message;
            }
        }

        #region Properties

        /// <summary>
        /// Savapi/APC status conaining the reason of failure
        /// </summary>
        /// <value>The code.</value>
        public Status Code { get; set; }
        #endregion Properties
    }
}
