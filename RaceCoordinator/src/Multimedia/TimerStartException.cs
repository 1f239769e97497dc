using System;

namespace Multimedia
{
	
		/// <summary>
		/// Timer start exception.
		/// </summary>
		public class TimerStartException : ApplicationException
		{
			/// <summary>
			/// Constructor.
			/// </summary>
			/// <param name="message">The message.</param>
			public TimerStartException(string message) 
				: base(message)
			{}
		}


}
