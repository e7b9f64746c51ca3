/*
 * Exception carrying a list of underlying exceptions. ToString appends each one after its own
 * text, numbered from zero under an "=== Exception i:" header.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace TaldaNo.Connector.Core.Library
{
    [Serializable]
    public class DomainControllerNotFoundException : Exception
    {
        public IList<Exception> InnerExceptions { get; private set; }

        public DomainControllerNotFoundException(string message) : base(message)
        {
            // An empty array keeps the ToString loop valid when no inner exceptions are given. The
            // list constructor leaves the base message at its default.
            InnerExceptions = new Exception[0];
        }

        public DomainControllerNotFoundException(IList<Exception> exceptions)
        {
            InnerExceptions = exceptions;
        }

        public override string ToString()
        {
            StringBuilder message = new StringBuilder();
            message.Append(base.ToString());

            for (int i = 0; i < InnerExceptions.Count; i++)
            {
                message.AppendFormat("=== Exception {0}:", i);
                message.Append(InnerExceptions[i].ToString());
            }

            return message.ToString();
        }
    }
}
