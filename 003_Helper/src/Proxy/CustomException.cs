using System;

namespace Helper.Proxy
{
	/// <summary>
	/// The CustomException class inherits from Exception.
	/// </summary>
	public class CustomException : Exception
	{
		/// <summary>
		/// CustomException constructor.
		/// </summary>
		/// <param name="message">The error message.</param>
		public CustomException(string message)
			: base(message)
		{	
		}
	} // class CustomException
}
