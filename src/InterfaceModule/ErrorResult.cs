using System;
using System.Collections.Generic;
using System.Linq;

namespace ExternalIntegration.InterfaceModule
{
    /// <summary>
    /// An error code with the messages that explain it.
    /// </summary>
    public class ErrorResult
    {
        #region Constructor

        public ErrorResult(ExternalIntegrationErrorCodes code) : this(code, null, null)
        {
        }

        public ErrorResult(ExternalIntegrationErrorCodes code, string message) : this(code, new List<string> { message }, null)
        {
        }

        public ErrorResult(ExternalIntegrationErrorCodes code, List<string> messages, List<string> additionalMessages)
        {
            Code = code;
            Messages = messages ?? new List<string>();
            AdditionalMessages = additionalMessages ?? new List<string>();
        }

        #endregion

        #region Properties

        public ExternalIntegrationErrorCodes Code { get; set; }

        public List<string> Messages { get; set; }

        public List<string> AdditionalMessages { get; set; }

        #endregion

        #region Public Methods

        /// <summary>
        /// The code, then its messages and additional messages, as one text.
        /// </summary>
        public string GetErrorMessage()
        {
            var messages = Messages.Concat(AdditionalMessages).ToList();

            return messages.Count == 0 ? Code.ToString() : $"{Code}: {string.Join("; ", messages)}";
        }

        #endregion
    }

    /// <summary>
    /// Thrown by a module or validator to report an error code with its messages.
    /// </summary>
    public class ConnectException : Exception
    {
        public ConnectException(ExternalIntegrationErrorCodes code, List<string> messages = null, List<string> additionalMessages = null) : base(code.ToString())
        {
            Code = code;
            Messages = messages ?? new List<string>();
            AdditionalMessages = additionalMessages ?? new List<string>();
        }

        public ExternalIntegrationErrorCodes Code { get; }

        public List<string> Messages { get; }

        public List<string> AdditionalMessages { get; }
    }
}
