// Stand-in for the BIM web service: the HTTP front (POST /App/ACTION), users, their log-in and the rights in a project.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Serialization;

/**
 * The service: an HttpListener on 127.0.0.1 that answers the app's requests from the data kept in a folder.
 * Requests are handled one at a time under one lock; IFC conversions run in the background.
 */
public partial class BimService
{
    private static readonly HashSet<string> withoutLogin = new HashSet<string> { "Login", "Register", "RegistrationCode" };
    private static readonly HashSet<string> withoutProject = new HashSet<string>
    {
        "Login", "Register", "RegistrationCode", "Projects", "CreateProject", "ExtendProjectLicense", "ShareProject", "SendFeedback"
    };

    private readonly object sync = new object();
    private readonly string dataDir;
    private readonly Dictionary<string, Func<Call, object>> actions;
    private HttpListener listener;
    private Thread listenThread;
    private ManualResetEvent stopping = new ManualResetEvent(false);

    /** The base address, e.g. http://127.0.0.1:5080/ (the app's BASE_URL is Url + "App/"). */
    public string Url { get; private set; }
    public int Port { get; private set; }

    /** Each line the service prints (what a real service would mail or push); also written to standard output. */
    public event Action<string> Printed;

    public BimService(string dataDir)
    {
        this.dataDir = Path.GetFullPath(dataDir);
        Directory.CreateDirectory(Path.Combine(this.dataDir, "projects"));
        actions = new Dictionary<string, Func<Call, object>>
        {
            { "Login", login }, { "Register", register }, { "RegistrationCode", registrationCode },
            { "Projects", listProjects }, { "CreateProject", createProject }, { "ExtendProjectLicense", extendProjectLicense },
            { "ShareProject", shareProject }, { "SendFeedback", sendFeedback }, { "NotifyNewProjectContent", notifyNewProjectContent },
            { "UploadIfc", uploadIfc }, { "DownloadIfc", downloadIfc }, { "DownloadZip", downloadZip },
            { "Topics", topics }, { "SaveTopic", saveTopic }, { "DeleteTopic", deleteTopic },
            { "TopicComments", topicComments }, { "SaveTopicComment", saveTopicComment },
            { "Attachments", attachments }, { "UploadPicture", uploadPicture }, { "PictureContent", pictureContent },
            { "DeletePicture", deletePicture }, { "UploadDocument", uploadDocument }, { "DocumentContent", documentContent },
            { "DeleteDocument", deleteDocument },
            { "GetBcf", getBcf }, { "SaveBcf", saveBcf }, { "UploadBcf", uploadBcf }, { "DownloadBcf", downloadBcf },
            { "GetReports", getReports }, { "GetReport", getReport }, { "SaveReport", saveReport },
            { "SignReport", signReport }, { "RejectReport", rejectReport }, { "DownloadReport", downloadReport }
        };
    }

    /**
     * Starts listening on 127.0.0.1:port; port 0 picks a free port.
     */
    public void Start(int port = 0)
    {
        for (int attempt = 0; ; attempt++)
        {
            Port = port != 0 ? port : freePort();
            listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            try
            {
                listener.Start();
                break;
            }
            catch (HttpListenerException)
            {
                listener.Close();
                if (port != 0 || attempt >= 10)
                    throw;
            }
        }
        Url = $"http://127.0.0.1:{Port}/";
        stopping.Reset();
        listenThread = new Thread(listen) { IsBackground = true, Name = "BimService" };
        listenThread.Start();
        resumeConversions();
    }

    public void Stop()
    {
        stopping.Set();
        try
        {
            listener?.Stop();
            listener?.Close();
        }
        catch (ObjectDisposedException)
        {
        }
        listenThread?.Join(5000);
        waitForConversions();
    }

    private static int freePort()
    {
        var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        int port = ((IPEndPoint)socket.LocalEndpoint).Port;
        socket.Stop();
        return port;
    }

    private void listen()
    {
        while (!stopping.WaitOne(0))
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
            ThreadPool.QueueUserWorkItem(_ => handle(context));
        }
    }

    private void print(string line)
    {
        Console.WriteLine(line);
        Printed?.Invoke(line);
    }

    private class Call
    {
        public HttpListenerRequest Request;
        public byte[] Body;
        public AppUser User;
        public AppProject Project;

        /** A header value; non-ASCII values sent as UTF-8 bytes are decoded as such. */
        public string Header(string name)
        {
            string value = Request.Headers[name];
            if (value == null || value.All(c => c < 128) || value.Any(c => c > 255))
                return value;
            try
            {
                return new UTF8Encoding(false, true).GetString(Encoding.Latin1.GetBytes(value));
            }
            catch (ArgumentException)
            {
                return value;
            }
        }

        public T Read<T>()
        {
            try
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(new MemoryStream(Body));
            }
            catch (InvalidOperationException)
            {
                throw new ServiceException(400, "Bad Request: expected " + typeof(T).Name);
            }
        }
    }

    private class ServiceException : Exception
    {
        public int Status;

        public ServiceException(int status, string description) : base(description)
        {
            Status = status;
        }
    }

    private void handle(HttpListenerContext context)
    {
        int status = 200;
        string description = "OK";
        byte[] answer = new byte[0];
        string contentType = "application/xml; charset=utf-8";
        try
        {
            string path = context.Request.Url.AbsolutePath;
            string name = path.StartsWith("/App/") ? path.Substring(5) : null;
            if (name == null || !actions.TryGetValue(name, out Func<Call, object> action))
                throw new ServiceException(404, "Not Found: unknown action");
            if (context.Request.HttpMethod != "POST")
                throw new ServiceException(405, "Method Not Allowed");
            var body = new MemoryStream();
            context.Request.InputStream.CopyTo(body);
            var call = new Call { Request = context.Request, Body = body.ToArray() };
            object result;
            lock (sync)
            {
                if (!withoutLogin.Contains(name))
                    call.User = authenticate(call.Header("X-User"), call.Header("X-Auth"));
                if (!withoutProject.Contains(name))
                    call.Project = memberProject(call.Header("X-Project"), call.User);
                result = action(call);
            }
            if (result is byte[] bytes)
            {
                answer = bytes;
                contentType = "application/octet-stream";
            }
            else
                answer = toXml(result);
        }
        catch (ServiceException e)
        {
            status = e.Status;
            description = e.Message;
        }
        catch (Exception e)
        {
            status = 500;
            description = "Internal Server Error";
            Console.Error.WriteLine(e);
        }
        try
        {
            context.Response.StatusCode = status;
            context.Response.StatusDescription = description;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = answer.Length;
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }
        catch (Exception)
        {
        }
    }

    private static byte[] toXml(object obj)
    {
        var stream = new MemoryStream();
        new XmlSerializer(obj.GetType()).Serialize(stream, obj);
        return stream.ToArray();
    }

    // Storage: XML files of the app's classes; a project's data in projects/ID.

    private T load<T>(string file) where T : new()
    {
        if (!File.Exists(file))
            return new T();
        using (var stream = File.OpenRead(file))
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
    }

    private void save(string file, object obj)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        string temp = file + ".tmp";
        using (var stream = new FileStream(temp, FileMode.Create))
            new XmlSerializer(obj.GetType()).Serialize(stream, obj);
        File.Move(temp, file, true);
    }

    private string usersFile => Path.Combine(dataDir, "users.xml");

    /** The registration codes mailed and not used yet: e-mail and code. */
    private string codesFile => Path.Combine(dataDir, "codes.xml");

    private string projectDir(string id) => Path.Combine(dataDir, "projects", id);

    private string projectFile(AppProject project, string name) => Path.Combine(projectDir(project.ID), name);

    private AppProject loadProject(string id)
    {
        if (string.IsNullOrEmpty(id) || !id.All(c => char.IsLetterOrDigit(c) || c == '-'))
            return null;
        string file = Path.Combine(projectDir(id), "project.xml");
        return File.Exists(file) ? load<AppProject>(file) : null;
    }

    private void saveProject(AppProject project)
    {
        save(projectFile(project, "project.xml"), project);
    }

    private static bool sameMail(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    private AppUser findUser(string email) => load<List<AppUser>>(usersFile).FirstOrDefault(u => sameMail(u.EMail, email));

    private void saveUser(AppUser user)
    {
        var users = load<List<AppUser>>(usersFile);
        users.RemoveAll(u => sameMail(u.EMail, user.EMail));
        users.Add(user);
        save(usersFile, users);
    }

    private AppUser authenticate(string email, string hash)
    {
        var user = findUser(email);
        if (user == null || string.IsNullOrEmpty(hash) || user.PasswordHash != hash)
            throw new ServiceException(401, "Unauthorized");
        return user;
    }

    private static AppProjectShare shareOf(AppProject project, AppUser user) => project.Shares.FirstOrDefault(s => sameMail(s.EMail, user.EMail));

    private static bool isOwner(AppProject project, AppUser user) => sameMail(project.OwnerEMail, user.EMail);

    private AppProject memberProject(string id, AppUser user)
    {
        var project = loadProject(id);
        if (project == null || !(isOwner(project, user) || shareOf(project, user) != null))
            throw new ServiceException(403, "Forbidden: not a project of this user");
        return project;
    }

    /** The owner may write everywhere; a shared user needs Write in the area. */
    private static void requireWrite(AppProject project, AppUser user, Func<AppProjectShare, Permission> area)
    {
        if (isOwner(project, user))
            return;
        var share = shareOf(project, user);
        if (share == null || area(share) != Permission.Write)
            throw new ServiceException(403, "Forbidden: no write permission");
    }

    private static void joinTokens(AppUser stored, AppUser request)
    {
        foreach (var token in request?.MobileTokens ?? new List<string>())
            if (!string.IsNullOrEmpty(token) && !stored.MobileTokens.Contains(token))
                stored.MobileTokens.Add(token);
    }

    private object login(Call call)
    {
        var request = call.Read<AppUser>();
        var user = findUser(request.EMail);
        if (user == null || string.IsNullOrEmpty(request.PasswordHash) || user.PasswordHash != request.PasswordHash)
            throw new ServiceException(401, "Unauthorized: wrong e-mail or password");
        joinTokens(user, request);
        saveUser(user);
        return user;
    }

    private object registrationCode(Call call)
    {
        var request = call.Read<AppUser>();
        if (string.IsNullOrWhiteSpace(request.EMail))
            throw new ServiceException(400, "Bad Request: e-mail missing");
        var codes = load<List<AppUser>>(codesFile);
        codes.RemoveAll(c => sameMail(c.EMail, request.EMail));
        var pending = new AppUser { EMail = request.EMail.Trim(), RegistrationCode = RandomNumberGenerator.GetInt32(100000, 1000000).ToString() };
        codes.Add(pending);
        save(codesFile, codes);
        print($"MAIL to {request.EMail}: registration code {pending.RegistrationCode}");
        return new AppUser { EMail = pending.EMail, Name = request.Name };
    }

    private object register(Call call)
    {
        var request = call.Read<AppUser>();
        if (string.IsNullOrWhiteSpace(request.EMail) || string.IsNullOrEmpty(request.PasswordHash))
            throw new ServiceException(400, "Bad Request: e-mail or password missing");
        if (findUser(request.EMail) != null)
            throw new ServiceException(409, "Conflict: e-mail already registered");
        var codes = load<List<AppUser>>(codesFile);
        if (!codes.Any(c => sameMail(c.EMail, request.EMail) && c.RegistrationCode == request.RegistrationCode?.Trim()))
            throw new ServiceException(403, "Invalid registration code");
        codes.RemoveAll(c => sameMail(c.EMail, request.EMail));
        save(codesFile, codes);
        var user = new AppUser { EMail = request.EMail.Trim(), PasswordHash = request.PasswordHash, Name = request.Name };
        joinTokens(user, request);
        saveUser(user);
        return user;
    }

    /** Stores each item in place of the one with its ID, or adds it. */
    private static void replaceByID<T>(List<T> stored, IEnumerable<T> items, Func<T, string> id)
    {
        foreach (var item in items)
        {
            int index = stored.FindIndex(s => id(s) == id(item));
            if (index >= 0)
                stored[index] = item;
            else
                stored.Add(item);
        }
    }
}
