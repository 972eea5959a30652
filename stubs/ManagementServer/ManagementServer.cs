// Stand-in for the management server, which commands the managed machines and is not rebuilt
// here. It answers the SCClientService SOAP calls of the agent's proxy on loopback, serves the
// files of its data folder over GET, and appends every request it receives to calls.log in that
// folder. A person drives it by editing files in the data folder (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using ApiClients.SCClientServiceApi.SCClientServiceProxy;

namespace ManagementServer
{
    public static class Program
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Service = SCClientService.Namespace;
        private static readonly object _syncRoot = new object();
        private static string _data;

        /// <summary>
        /// ManagementServer &lt;data folder&gt; [prefix ...]; the prefixes default to
        /// http://127.0.0.1:8731/ and http://localhost:8731/. Runs until it is stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            _data = Path.GetFullPath(args.Length > 0 ? args[0] : "data");
            Directory.CreateDirectory(_data);
            HttpListener listener = new HttpListener();
            foreach (string prefix in args.Length > 1 ? args.Skip(1) : new[] { "http://127.0.0.1:8731/", "http://localhost:8731/" })
            {
                listener.Prefixes.Add(prefix);
            }
            listener.Start();
            Console.WriteLine("Listening on {0}; data folder {1}", string.Join(" ", listener.Prefixes), _data);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private static string DataFile(string name) => Path.Combine(_data, name);

        private static void Record(string text)
        {
            lock (_syncRoot)
            {
                File.AppendAllText(DataFile("calls.log"), string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}{2}", DateTime.Now, text, Environment.NewLine));
            }
        }

        private static void Handle(HttpListenerContext context)
        {
            try
            {
                if (context.Request.HttpMethod == "POST")
                {
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    // The call is picked by the name of the first element in the SOAP body, and
                    // the URL path and SOAPAction header are ignored. An ASP.NET web service
                    // routes by SOAPAction by default.
                    Reply(context, 200, "text/xml; charset=utf-8", Call(XElement.Parse(body).Element(Soap + "Body").Elements().First()));
                }
                else
                {
                    Serve(context);
                }
            }
            catch (Exception ex)
            {
                bool unknownClient = ex is UnknownClientException;
                Record(string.Format("FAULT {0}", unknownClient ? ex.Message : ex.ToString()));
                XElement fault = new XElement(Soap + "Fault",
                    new XElement("faultcode", "soap:Server"),
                    new XElement("faultstring", ex.Message),
                    new XElement("detail", new XElement("ErrNumber", unknownClient ? 1004 : 1), new XElement("ErrMessage", ex.Message)));
                Reply(context, 500, "text/xml; charset=utf-8", fault);
            }
        }

        private static void Serve(HttpListenerContext context)
        {
            string relative = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
            string path = Path.GetFullPath(Path.Combine(_data, relative));
            Record("GET " + context.Request.Url.AbsolutePath);
            byte[] content;
            if (path.StartsWith(_data + Path.DirectorySeparatorChar) && File.Exists(path))
            {
                content = File.ReadAllBytes(path);
            }
            else if (relative.EndsWith(".asmx", StringComparison.OrdinalIgnoreCase))
            {
                // Any GET on an .asmx path gets this fixed text, including a query for the WSDL.
                // An ASP.NET web service answers such a request with its help page or its service
                // description.
                content = Encoding.UTF8.GetBytes("SCClientService");
            }
            else
            {
                context.Response.StatusCode = 404;
                context.Response.Close();
                return;
            }
            context.Response.ContentType = "application/octet-stream";
            context.Response.OutputStream.Write(content, 0, content.Length);
            context.Response.Close();
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, XElement body)
        {
            byte[] content = Encoding.UTF8.GetBytes(new XDocument(new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", body))).ToString());
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.OutputStream.Write(content, 0, content.Length);
            context.Response.Close();
        }

        private class UnknownClientException : Exception
        {
            public UnknownClientException(Guid clientID) : base(string.Format("The client {0} is not known.", clientID))
            {
            }
        }

        private static T Read<T>(XElement request, string name)
        {
            XElement element = request.Element(Service + name);
            return (T)new XmlSerializer(typeof(T), new XmlRootAttribute(name) { Namespace = SCClientService.Namespace }).Deserialize(element.CreateReader());
        }

        private static XElement Write<T>(string name, T value)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(typeof(T), new XmlRootAttribute(name) { Namespace = SCClientService.Namespace }).Serialize(writer, value);
                return XElement.Parse(writer.ToString());
            }
        }

        private static List<string> Clients()
        {
            return File.Exists(DataFile("clients.txt")) ? File.ReadAllLines(DataFile("clients.txt")).ToList() : new List<string>();
        }

        private static void CheckClient(XElement request)
        {
            Guid clientID = Read<Guid>(request, "clientID");
            if (!Clients().Contains(clientID.ToString()))
            {
                throw new UnknownClientException(clientID);
            }
        }

        /// <summary>
        /// Answers one SOAP call: the element is the wrapper of the call's parameters.
        /// </summary>
        private static XElement Call(XElement request)
        {
            string method = request.Name.LocalName;
            Record(method + Environment.NewLine + request);
            XElement response = new XElement(Service + (method + "Response"));
            lock (_syncRoot)
            {
                if (method == "RegisterClientEx")
                {
                    ClientInfo clientInfo = Read<ClientInfo>(request, "clientInfo");
                    // A known client keeps its ID; any other gets a new one.
                    List<string> clients = Clients();
                    Guid clientID = clientInfo.x_ID.HasValue && clients.Contains(clientInfo.x_ID.Value.ToString()) ? clientInfo.x_ID.Value : Guid.NewGuid();
                    if (!clients.Contains(clientID.ToString()))
                    {
                        File.AppendAllLines(DataFile("clients.txt"), new[] { clientID.ToString() });
                    }
                    response.Add(new XElement(Service + "RegisterClientExResult", clientID));
                    return response;
                }

                CheckClient(request);
                switch (method)
                {
                    case "SendClientStatus":
                        response.Add(Write("SendClientStatusResult", StatusReply(Read<MessageRequest>(request, "request"))));
                        break;
                    case "GetPolicyByClientID":
                        PolicyContentInfo policy;
                        using (var reader = File.OpenText(DataFile("policy.xml")))
                        {
                            policy = (PolicyContentInfo)new XmlSerializer(typeof(PolicyContentInfo)).Deserialize(reader);
                        }
                        response.Add(Write("GetPolicyByClientIDResult", policy));
                        break;
                    case "DownloadSignatureDatabase":
                        response.Add(Write("DownloadSignatureDatabaseResult", new SignatureDatabaseInfo()));
                        break;
                }
            }
            return response;
        }

        /// <summary>
        /// The status reply: the policy summary (a hash of policy.xml), the signature version
        /// (signatures/mbam.check.database) and path, the server address (serveraddress.txt:
        /// "host [force]"), the group (group.txt), and the pending commands (commands.txt: "ID
        /// Type [data]" a line), which are handed out once.
        /// </summary>
        private static MessageResponse StatusReply(MessageRequest request)
        {
            MessageResponse reply = new MessageResponse { ClientStatus = request.ClientStatus, SignaturePath = "signatures" };
            if (File.Exists(DataFile("policy.xml")))
            {
                using (SHA1 sha = SHA1.Create())
                {
                    reply.PolicySummary = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(DataFile("policy.xml")))).Replace("-", "");
                }
            }
            string versionFile = Path.Combine(_data, "signatures", "mbam.check.database");
            if (File.Exists(versionFile))
            {
                reply.SignatureVersion = File.ReadAllText(versionFile).Trim();
            }
            if (File.Exists(DataFile("serveraddress.txt")))
            {
                string[] address = File.ReadAllText(DataFile("serveraddress.txt")).Split(new[] { ' ', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                reply.ServerAddress = address.FirstOrDefault();
                reply.ForceClientsToUseUpdatedServerAddress = address.Skip(1).Contains("force");
            }
            if (File.Exists(DataFile("group.txt")))
            {
                reply.GroupID = new Guid(File.ReadAllText(DataFile("group.txt")).Trim());
            }
            if (File.Exists(DataFile("commands.txt")))
            {
                reply.CommandList = File.ReadAllLines(DataFile("commands.txt"))
                    .Where(line => line.Trim().Length > 0)
                    .Select(line => line.Trim().Split(new[] { ' ' }, 3))
                    .Select(parts => new ClientCommandInfo
                    {
                        ClientCommandID = long.Parse(parts[0]),
                        CommandType = (CommandTypeEnum)Enum.Parse(typeof(CommandTypeEnum), parts[1]),
                        CommandData = parts.Length > 2 ? parts[2] : null
                    })
                    .ToArray();
                File.Delete(DataFile("commands.txt"));
            }
            return reply;
        }
    }
}
