using System;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Microsoft.PerceptionSimulation
{
	/// <summary>
	/// HTTP exception class.
	/// </summary>
	[Serializable]
	public class PerceptionRequestException : Exception
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="PerceptionRequestException"/> class.
		/// </summary>
		public PerceptionRequestException() : base()
		{
			this.ServerHResult = 0;
			this.StatusCode = HttpStatusCode.OK;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PerceptionRequestException"/> class with
		/// a specified error message.
		/// </summary>
		/// <param name="message">Message describing the error.</param>
		public PerceptionRequestException(string message) : base(message)
		{
			this.ServerHResult = 0;
			this.StatusCode = HttpStatusCode.OK;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PerceptionRequestException"/> class with
		/// a specified error message and a reference to the inner exception that is the cause
		/// of this exception.
		/// </summary>
		/// <param name="message">Message describing the error.</param>
		/// <param name="innerException">Inner exception.</param>
		public PerceptionRequestException(string message, Exception innerException) : base(message, innerException)
		{
			this.ServerHResult = 0;
			this.StatusCode = HttpStatusCode.OK;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PerceptionRequestException"/> class with
		/// a specified error message.
		/// </summary>
		/// <param name="message">Message describing the error.</param>
		/// <param name="serverHResult">Server error code.</param>
		/// <param name="statusCode">HTTP status code.</param>
		public PerceptionRequestException(string message, int serverHResult, HttpStatusCode statusCode) : base(message)
		{
			this.ServerHResult = serverHResult;
			this.StatusCode = statusCode;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PerceptionRequestException"/> class with
		/// a specified error message and a reference to the inner exception that is the cause
		/// of this exception.
		/// </summary>
		/// <param name="message">Message describing the error.</param>
		/// <param name="serverHResult">Server error code.</param>
		/// <param name="statusCode">HTTP status code.</param>
		/// <param name="innerException">Inner exception.</param>
		public PerceptionRequestException(string message, int serverHResult, HttpStatusCode statusCode, Exception innerException) : base(message, innerException)
		{
			this.ServerHResult = serverHResult;
			this.StatusCode = statusCode;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="PerceptionRequestException"/> class
		/// with serialized data.
		/// </summary>
		/// <param name="info">
		/// The object that holds the serialized object data.
		/// </param>
		/// <param name="context">
		/// The contextual information about the source or destination.
		/// </param>
		protected PerceptionRequestException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
			this.ServerHResult = info.GetInt32("ServerHResult");
			this.StatusCode = (HttpStatusCode)info.GetInt32("StatusCode");
		}

		/// <summary>
		/// Sets the <see cref="SerializationInfo"/> with information about the exception.
		/// </summary>
		/// <param name="info">Serialization information.</param>
		/// <param name="context">Streaming context values.</param>
		[SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.SerializationFormatter)]
		public override void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			if (info == null)
			{
				throw new ArgumentNullException("info");
			}

			// Add our custom fields.
			base.GetObjectData(info, context);
			info.AddValue("ServerHResult", this.ServerHResult);
			info.AddValue("StatusCode", (int)this.StatusCode);
		}

		/// <summary>
		/// Gets the HTTP status code.
		/// </summary>
		public HttpStatusCode StatusCode { get; private set; }

		/// <summary>
		/// Gets the server error code.
		/// </summary>
		public int ServerHResult { get; private set; }
	}
}
