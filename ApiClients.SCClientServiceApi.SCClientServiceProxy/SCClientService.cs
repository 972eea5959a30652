//------------------------------------------------------------------------------
// SOAP client of the management server's SCClientService web service (document/literal,
// wrapped), in the style of a wsdl.exe generated proxy. The Url is set by AppBase.ConfigureProxy.
//------------------------------------------------------------------------------
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace ApiClients.SCClientServiceApi.SCClientServiceProxy
{
    [System.Diagnostics.DebuggerStepThrough()]
    [System.ComponentModel.DesignerCategory("code")]
    [WebServiceBinding(Name = "SCClientServiceSoap", Namespace = SCClientService.Namespace)]
    public partial class SCClientService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Every XmlType in the proxy and every method attribute builds on this value, so changing
        /// it changes all element namespaces and SOAP actions together.
        /// </summary>
        public const string Namespace = "http://tempuri.org/";

        /// <summary>
        /// The SOAP action is the namespace followed by the method name. Wrapped style puts each
        /// argument, by parameter name, inside a RegisterClientEx element. The nullable return
        /// comes back as xsi:nil when the server returns null.
        /// </summary>
        [SoapDocumentMethod(Namespace + "RegisterClientEx", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement(IsNullable = true)]
        public Guid? RegisterClientEx(ClientInfo clientInfo, [XmlElement(IsNullable = true)] Guid? recommendedPolicyID, string ouFullPath)
        {
            // Invoke serializes the array in parameter order, so this order must match the method
            // signature; results[0] is the return value.
            object[] results = this.Invoke("RegisterClientEx", new object[] { clientInfo, recommendedPolicyID, ouFullPath });
            // The cast yields null when the server sent a nil ID.
            return (Guid?)results[0];
        }

        [SoapDocumentMethod(Namespace + "SendClientStatus", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public MessageResponse SendClientStatus(Guid clientID, MessageRequest request)
        {
            // A SOAP fault comes out of Invoke as a SoapException, so the caller sees no response
            // object then.
            object[] results = this.Invoke("SendClientStatus", new object[] { clientID, request });
            return (MessageResponse)results[0];
        }

        [SoapDocumentMethod(Namespace + "GetPolicyByClientID", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public PolicyContentInfo GetPolicyByClientID(Guid clientID)
        {
            // The reply deserializes into PolicyContentInfo, whose sections may each be null.
            object[] results = this.Invoke("GetPolicyByClientID", new object[] { clientID });
            return (PolicyContentInfo)results[0];
        }

        [SoapDocumentMethod(Namespace + "DownloadSignatureDatabase", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public SignatureDatabaseInfo DownloadSignatureDatabase(Guid clientID)
        {
            // The result is a type with no members, so any content the server sends is not kept.
            object[] results = this.Invoke("DownloadSignatureDatabase", new object[] { clientID });
            return (SignatureDatabaseInfo)results[0];
        }

        [SoapDocumentMethod(Namespace + "StartCommand", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void StartCommand(Guid clientID, CommandTypeEnum commandType, long commandID, DateTime startTime)
        {
            // Even with no return value, the call waits for the reply, and a fault throws from
            // Invoke.
            this.Invoke("StartCommand", new object[] { clientID, commandType, commandID, startTime });
        }

        [SoapDocumentMethod(Namespace + "FinishCommand", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void FinishCommand(Guid clientID, CommandTypeEnum commandType, long commandID, DateTime startTime, DateTime finishTime, int errorCode, string errorMessage)
        {
            // The start time is sent again next to the finish time, the error code and the
            // message.
            this.Invoke("FinishCommand", new object[] { clientID, commandType, commandID, startTime, finishTime, errorCode, errorMessage });
        }

        [SoapDocumentMethod(Namespace + "ReportScanResult", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void ReportScanResult(Guid clientID, DateTime scanTime, string scanResult)
        {
            // The scan result travels as free text, and the time follows the DateTime Kind rules
            // of XmlSerializer.
            this.Invoke("ReportScanResult", new object[] { clientID, scanTime, scanResult });
        }

        [SoapDocumentMethod(Namespace + "AddSystemLog", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void AddSystemLog(Guid clientID, ClientSystemLogInfo log)
        {
            // The client ID travels both as an argument and inside the log.
            this.Invoke("AddSystemLog", new object[] { clientID, log });
        }

        [SoapDocumentMethod(Namespace + "BatchAddSystemLog", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void BatchAddSystemLog(Guid clientID, ClientSystemLogInfo[] logs)
        {
            // The array goes out as a wrapped element with one child for each log.
            this.Invoke("BatchAddSystemLog", new object[] { clientID, logs });
        }

        [SoapDocumentMethod(Namespace + "AddSecurityLog", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void AddSecurityLog(Guid clientID, ClientSecurityLogInfo log)
        {
            // Sends one security log; a fault throws from Invoke.
            this.Invoke("AddSecurityLog", new object[] { clientID, log });
        }

        [SoapDocumentMethod(Namespace + "BatchAddSecurityLog", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void BatchAddSecurityLog(Guid clientID, ClientSecurityLogInfo[] logs)
        {
            // The batch counterpart of AddSecurityLog, with one child element for each log.
            this.Invoke("BatchAddSecurityLog", new object[] { clientID, logs });
        }
    }
}
