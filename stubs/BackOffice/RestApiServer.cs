// Stand-in for the back-office server's REST API (/resto/api/auth, /employees/byId/{id}, /logout) over the stand-in's data.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Resto.Data;
using Resto.Stubs;

namespace BackOffice
{
    /// <summary>
    /// Logs a user in by login and SHA-1 hash of the password, creates suppliers through a live
    /// session key and ends the session, over the same data the SDK stand-in serves.
    /// </summary>
    public sealed class RestApiServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, string> _sessions = new ConcurrentDictionary<string, string>();

        /// <summary>Starts on 127.0.0.1 (port 0: any free one) and returns the server address.</summary>
        public string Start(int port)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/resto/");
            _listener.Start();
            Task.Run(ServeAsync);
            return "http://127.0.0.1:" + port;
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                try
                {
                    var (status, body) = Handle(context.Request);
                    Reply(context.Response, status, body);
                }
                catch (Exception exception)
                {
                    Reply(context.Response, 500, exception.Message);
                }
            }
        }

        private (int, string) Handle(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath.TrimEnd('/');
            var query = request.QueryString;
            if (request.HttpMethod == "GET" && path == "/resto/api/auth")
            {
                var user = BackOfficeData.FindUserByLogin(query["login"]);
                if (user == null || !string.Equals(user.PasswordSha1Hash, query["pass"], StringComparison.OrdinalIgnoreCase))
                    return (401, "Wrong login or password");
                var key = Guid.NewGuid().ToString();
                _sessions[key] = user.Login;
                return (200, key);
            }
            if (request.HttpMethod == "GET" && path == "/resto/api/logout")
            {
                _sessions.TryRemove(query["key"] ?? "", out _);
                return (200, "");
            }
            const string employees = "/resto/api/employees/byId/";
            if (request.HttpMethod == "POST" && path.StartsWith(employees, StringComparison.Ordinal))
            {
                if (!_sessions.ContainsKey(query["key"] ?? ""))
                    return (401, "Session key is not valid");
                if (!Guid.TryParse(path.Substring(employees.Length), out var id))
                    return (400, "Invalid employee id");
                string form;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    form = reader.ReadToEnd();
                var fields = HttpUtility.ParseQueryString(form);
                if (fields["supplier"] != "true")
                    return (400, "Only suppliers are created here");
                UserWithValidationInfo created;
                try
                {
                    created = BackOfficeData.CreateSupplier(id, fields["name"], fields["code"], fields["taxpayerIdNumber"]);
                }
                catch (Exception exception)
                {
                    return (409, "Employee with this id already exists: " + exception.Message);
                }
                if (created.ValidationInfo != null && created.ValidationInfo.Type != UserValidationType.OK)
                    return created.ValidationInfo.Type == UserValidationType.NameNotUnique
                        ? (409, "Supplier with this name already exists")
                        : (400, created.ValidationInfo.Message);
                return (200, "<employee><id>" + created.User.Id + "</id><name>" + SecurityElementEscape(created.User.NameLocal) + "</name></employee>");
            }
            return (404, "Not found");
        }

        private static string SecurityElementEscape(string text) => System.Security.SecurityElement.Escape(text ?? "");

        private static void Reply(HttpListenerResponse response, int status, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            response.StatusCode = status;
            response.ContentType = "text/plain; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        public void Dispose()
        {
            if (_listener.IsListening) _listener.Stop();
            _listener.Close();
        }
    }
}
