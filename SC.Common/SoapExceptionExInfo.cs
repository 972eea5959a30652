using System.Web.Services.Protocols;
using System.Xml;

namespace SC.Common
{
    /// <summary>
    /// The error the management server puts in a SOAP fault's detail
    /// (&lt;detail&gt;&lt;ErrNumber&gt;1004&lt;/ErrNumber&gt;&lt;ErrMessage&gt;…&lt;/ErrMessage&gt;&lt;/detail&gt;).
    /// A fault with no such detail gives number 0 and the fault's message.
    /// </summary>
    public class SoapExceptionExInfo
    {
        /// <summary>
        /// The server does not know the client ID.
        /// </summary>
        public const int ClientNotFound = 1004;

        public SoapExceptionExInfo(SoapException exception)
        {
            ErrMessage = exception.Message;
            if (exception.Detail != null)
            {
                XmlNode number = exception.Detail.SelectSingleNode("//*[local-name()='ErrNumber']");
                XmlNode message = exception.Detail.SelectSingleNode("//*[local-name()='ErrMessage']");
                int value;
                if (number != null && int.TryParse(number.InnerText, out value))
                {
                    ErrNumber = value;
                }
                if (message != null)
                {
                    ErrMessage = message.InnerText;
                }
            }
        }

        public int ErrNumber { get; private set; }

        public string ErrMessage { get; private set; }
    }
}
