// Stand-in for the server side of WCF, which modern .NET does not ship. ServiceHost serves each
// endpoint over HttpListener, calling the [OperationContract] method of a new service instance:
// GET <base address><endpoint address>/<Operation>?<param>=<value> answers in plain text, and a
// SOAP 1.1 POST to <base address><endpoint address> (a BasicHttpBinding client's call) names the
// operation in its SOAPAction header (.../<Operation>) or its body's element, whose child elements
// are the arguments by name, and is answered with a SOAP response envelope (<Operation>Response,
// holding <Operation>Result) or a fault. GET <base address>?wsdl lists the operations when
// metadata is enabled.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace System.ServiceModel.Description
{
    [ServiceContract]
    public interface IMetadataExchange
    {
    }

    public class ServiceMetadataBehavior
    {
        public bool HttpGetEnabled { get; set; }
    }

    public class ServiceHostDescription
    {
        public List<object> Behaviors { get; } = new List<object>();
    }
}

namespace System.ServiceModel
{
    public class ServiceHost : IDisposable
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private readonly Type serviceType_;
        private readonly Uri baseAddress_;
        private readonly Dictionary<string, Type> endpoints_ = new Dictionary<string, Type>();
        private HttpListener listener_;

        public ServiceHost(Type serviceType, params Uri[] baseAddresses)
        {
            serviceType_ = serviceType;
            baseAddress_ = baseAddresses[0];
            Description = new ServiceHostDescription();
        }

        public ServiceHostDescription Description { get; }

        public void AddServiceEndpoint(Type contract, Binding binding, string address)
        {
            endpoints_[address.Trim('/').ToLowerInvariant()] = contract;
        }

        public void Open()
        {
            listener_ = new HttpListener();
            listener_.Prefixes.Add(baseAddress_.ToString().TrimEnd('/') + "/");
            listener_.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Close()
        {
            if (listener_ != null)
            {
                listener_.Close();
                listener_ = null;
            }
        }

        public void Dispose()
        {
            Close();
        }

        private void Serve()
        {
            HttpListener listener = listener_;
            while (listener != null && listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                bool soap = context.Request.HttpMethod == "POST";
                int status = 200;
                string body;
                try
                {
                    body = soap ? HandleSoap(context.Request) : Handle(context.Request);
                }
                catch (Exception e)
                {
                    status = soap ? 500 : 400;
                    body = soap ? Envelope(new XElement(Soap + "Fault", new XElement("faultcode", "s:Client"), new XElement("faultstring", e.Message))) : e.Message;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                context.Response.StatusCode = status;
                context.Response.ContentType = soap ? "text/xml; charset=utf-8" : "text/plain";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string Handle(HttpListenerRequest request)
        {
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            if (request.QueryString.AllKeys.Any(k => k == null ? request.QueryString[k] == "wsdl" : k.ToLowerInvariant() == "wsdl"))
            {
                if (!Description.Behaviors.OfType<ServiceMetadataBehavior>().Any(b => b.HttpGetEnabled))
                {
                    throw new InvalidOperationException("Metadata is not enabled");
                }
                return String.Join("\n", Operations(serviceType_).Select(m => m.Name + "(" + String.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)) + ")"));
            }

            Type contract;
            if (path.Length < 2 || !endpoints_.TryGetValue(path[path.Length - 2].ToLowerInvariant(), out contract))
            {
                throw new InvalidOperationException("No such endpoint");
            }
            object result = Invoke(contract, path[path.Length - 1], name => request.QueryString[name]);
            return result == null ? "" : Convert.ToString(result, CultureInfo.InvariantCulture);
        }

        private string HandleSoap(HttpListenerRequest request)
        {
            Type contract;
            if (!endpoints_.TryGetValue(request.Url.AbsolutePath.Trim('/').Split('/').Last().ToLowerInvariant(), out contract))
            {
                throw new InvalidOperationException("No such endpoint");
            }
            XElement call = XDocument.Load(request.InputStream).Root.Elements().First(e => e.Name.LocalName == "Body").Elements().First();
            string action = (request.Headers["SOAPAction"] ?? "").Trim('"');
            string operation = action.Length > 0 ? action.Substring(action.LastIndexOf('/') + 1) : call.Name.LocalName;
            object result = Invoke(contract, operation, name => (string)call.Elements().FirstOrDefault(a => a.Name.LocalName == name));
            XNamespace ns = call.Name.Namespace;
            return Envelope(new XElement(ns + (operation + "Response"), result == null ? null : new XElement(ns + (operation + "Result"), result)));
        }

        private static string Envelope(XElement body)
        {
            return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", Soap), new XElement(Soap + "Body", body)).ToString(SaveOptions.DisableFormatting);
        }

        private object Invoke(Type contract, string operation, Func<string, string> argument)
        {
            MethodInfo method = Operations(contract).FirstOrDefault(m => String.Equals(m.Name, operation, StringComparison.OrdinalIgnoreCase));
            if (method == null)
            {
                throw new InvalidOperationException("No such operation");
            }
            object[] args = method.GetParameters()
                .Select(p => Convert.ChangeType(argument(p.Name), p.ParameterType, CultureInfo.InvariantCulture)).ToArray();
            object target = method.IsStatic ? null : Activator.CreateInstance(serviceType_);
            return method.Invoke(target, args);
        }

        private static IEnumerable<MethodInfo> Operations(Type contract)
        {
            return contract.GetMethods().Where(m => m.GetCustomAttribute<OperationContractAttribute>() != null);
        }
    }
}
