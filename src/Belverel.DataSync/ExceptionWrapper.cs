using System;
using System.Xml.Linq;

namespace Belverel.DataSync
{
    /// <summary>
    /// An exception, with its inner exceptions, as XML for logs and error rows.
    /// </summary>
    public class ExceptionWrapper<T> where T : Exception
    {
        private readonly T _exception;

        public ExceptionWrapper(T exception)
        {
            _exception = exception ?? throw new ArgumentNullException(nameof(exception));
        }

        public string ExceptionXml => ToXml(_exception).ToString();

        private static XElement ToXml(Exception e)
        {
            return new XElement("Exception",
                new XAttribute("Type", e.GetType().FullName),
                new XElement("Source", e.Source),
                new XElement("Message", e.Message),
                new XElement("StackTrace", e.StackTrace),
                e.InnerException == null ? null : new XElement("InnerException", ToXml(e.InnerException)));
        }
    }
}
