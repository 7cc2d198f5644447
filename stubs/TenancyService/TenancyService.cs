// Stand-in for the tenancy service that the plugin registers the device with: an HttpListener on a
// loopback prefix that answers VerifyTenant for the tenants it is given as id=name.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Torritix.Genoa.Agent.Interfaces.DataModels;

namespace Stubs
{
    public sealed class TenancyService : IDisposable
    {
        private const string VerifyTenantPath = "satenancy/TenantRegister/VerifyTenant";
        // The Insights service address handed out with a tenant; it is another service, so this one
        // answers nothing under it.
        private const string InsightsPath = "insights/";
        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix;
        private readonly TextWriter log;

        public TenancyService(string prefix, IEnumerable<string> tenants, TextWriter log)
        {
            this.prefix = prefix;
            this.log = log;
            Tenants = tenants.Select(t => t.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
            listener.Prefixes.Add(prefix);
            listener.Start();
            Task.Run(Serve);
        }

        public IDictionary<string, string> Tenants { get; }

        public static void Main(string[] args)
        {
            using (var service = new TenancyService(args[0], args.Skip(1), Console.Out))
            {
                Console.WriteLine($"Tenancy stand-in listening on {args[0]} for {string.Join(", ", service.Tenants)}");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose() => listener.Close();

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }

                Answer(context.Request, context.Response);
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            byte[] body = new byte[0];
            if (request.HttpMethod != "POST" || !request.Url.AbsolutePath.EndsWith(VerifyTenantPath) || request.Url.AbsolutePath.Contains("/" + InsightsPath))
            {
                response.StatusCode = 404;
            }
            else if (Tenants.TryGetValue(Decode(request.Headers["authorization"]), out var name))
            {
                var settings = new AutoConfigResponse { Name = name, ApiKey = Guid.NewGuid().ToString("N"), InsightsBaseUri = prefix + InsightsPath, RegistrationGatewayProxyUri = string.Empty };
                body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(settings));
                response.ContentType = "application/json";
            }
            else
            {
                response.StatusCode = 401;
            }

            log.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [TENANCY] {request.HttpMethod} {request.RawUrl} {response.StatusCode}");
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        private static string Decode(string authorization)
        {
            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(authorization ?? string.Empty));
            }
            catch (FormatException)
            {
                return string.Empty;
            }
        }
    }
}
