// Stand-in for the Data24-7 carrier look-up service, which these machines cannot reach. It answers
// GET /v/2.0?...&p1=NUMBER over plain HTTP on 127.0.0.1 with the number's SMS address, taken from
// the small prefix table below. Run it as `mono Data247.exe PORT`, or start it in-process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Data247
{
    public class Data247Service : IDisposable
    {
        // The first six digits (area code and exchange) name the carrier's SMS gateway.
        private static readonly Dictionary<string, string> _gateways = new Dictionary<string, string>
        {
            { "555123", "txt.carrier-one.example" },
            { "555200", "sms.carrier-two.example" },
            { "555987", "msg.carrier-three.example" }
        };

        private readonly HttpListener _listener = new HttpListener();

        public Data247Service(int port)
        {
            _listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            using (new Data247Service(int.Parse(args[0])))
            {
                Console.WriteLine("Data24-7 stand-in listening on 127.0.0.1:{0}/v/2.0", args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public static XDocument LookUp(string number)
        {
            var digits = number ?? string.Empty;
            if (digits.Length == 11 && digits.StartsWith("1"))
                digits = digits.Substring(1);

            var result = new XElement("result", new XElement("number", number));
            string gateway = null;
            if (digits.Length != 10 || !digits.All(char.IsDigit))
                result.Add(new XElement("status", "Invalid number: ten digits expected"));
            else if (!_gateways.TryGetValue(digits.Substring(0, 6), out gateway))
                result.Add(new XElement("status", "No carrier found for this number"));
            else
                result.Add(new XElement("status", "OK"), new XElement("sms_address", digits + "@" + gateway));

            return new XDocument(new XElement("response", new XElement("results", result)));
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                using (var response = context.Response)
                {
                    var request = context.Request;
                    if (request.HttpMethod != "GET" || request.Url.AbsolutePath.TrimEnd('/') != "/v/2.0" || request.QueryString["api"] != "T")
                    {
                        response.StatusCode = 404;
                        continue;
                    }

                    var body = Encoding.UTF8.GetBytes(LookUp(request.QueryString["p1"]).ToString());
                    response.ContentType = "text/xml; charset=utf-8";
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
