using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Xml.Serialization;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/**
 * The shared fixture of the job tests: the service stand-in in-process on a free port, fresh data folders
 * (the app's, the service's, and a home folder whose Desktop the file dialogs open), the scene built by the
 * player's own AppScene, and the typed commands a person would give.
 */
public abstract class AppTest : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own folder.
    /// </summary>
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "bimapp-tests", Guid.NewGuid().ToString("N"));
    protected readonly BimService Service;
    protected readonly List<string> Printed = new List<string>();
    protected readonly StringWriter Output = new StringWriter();

    protected AppTest()
    {
        // The player's state is static and shared, so it is reset before and after each test, and
        // the tests run one at a time.
        Player.Reset();
        // The file dialogs open HOME's Desktop, so it is pointed into this test's folder.
        Environment.SetEnvironmentVariable("HOME", Path.Combine(Root, "home"));
        Directory.CreateDirectory(Desktop);
        Service = new BimService(Path.Combine(Root, "server"));
        // The service prints from its own threads, so Printed is only touched under its lock.
        Service.Printed += line => { lock (Printed) Printed.Add(line); };
        Service.Start();
        Player.Out = Output;
    }

    public void Dispose()
    {
        Player.Reset();
        Service.Stop();
        // A folder still in use is left behind rather than failing the test.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    protected string Desktop => Path.Combine(Root, "home", "Desktop");

    protected string Data(string file) => Path.Combine(AppContext.BaseDirectory, "data", file);

    protected void StartApp(RuntimePlatform platform = RuntimePlatform.LinuxPlayer, SystemLanguage language = SystemLanguage.English)
    {
        AppScene.Start(Service.Url, Path.Combine(Root, "app"), platform, language);
        // One frame so that the scene has started before the first command.
        Player.Frame();
    }

    /** A typed command; its output, which must not be an error. */
    protected string Do(string command)
    {
        string output = Player.Execute(command);
        // Any output with "error:" fails the test.
        Assert.DoesNotContain("error:", output);
        return output;
    }

    protected string Show(string path) => Player.Execute("show " + path);

    protected bool Shows(string path, string text) => Show(path).Contains(text);

    protected void Until(Func<bool> condition, double seconds = 20)
    {
        Assert.True(Player.RunUntil(condition, seconds), "timed out");
    }

    protected void UntilShown(string path, string text) => Until(() => Shows(path, text));

    protected bool Printed_(string text)
    {
        lock (Printed)
            return Printed.Any(line => line.Contains(text));
    }

    /** Setup through the service itself, as another device would do it. */
    protected T Post<T>(string action, object body, string email = null, string password = null, string project = null)
    {
        using MemoryStream xml = new MemoryStream();
        new XmlSerializer(body.GetType()).Serialize(xml, body);
        HttpResponseMessage response = Send(action, xml.ToArray(), email, password, project);
        // The answer is read as T, which need not be the type of the body.
        return (T)new XmlSerializer(typeof(T)).Deserialize(response.Content.ReadAsStream());
    }

    /** A raw request to the service (a file upload) with the user's log-in and further header pairs; it must succeed. */
    protected HttpResponseMessage Send(string action, byte[] body, string email, string password, string project, params string[] headers)
    {
        HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Service.Url + "App/" + action) { Content = new ByteArrayContent(body) };
        if (email != null)
            headers = headers.Concat(new[] { "X-User", email, "X-Auth", AppData.ToSha256(password) }).ToArray();
        if (project != null)
            headers = headers.Concat(new[] { "X-Project", project }).ToArray();
        // The headers come as name and value pairs; an odd count runs past the end.
        for (int i = 0; i < headers.Length; i += 2)
            request.Headers.Add(headers[i], headers[i + 1]);
        HttpResponseMessage response = new HttpClient().Send(request);
        // A failing status fails the test with the action's name.
        Assert.True(response.IsSuccessStatusCode, action + ": " + response.StatusCode);
        return response;
    }

    /** tests/data/house.ifc uploaded by the project's owner (as FORMAT), and its conversion waited for when asked. */
    protected void UploadModel(AppProject project, bool wait = true, string format = "ifc")
    {
        Send("UploadIfc", File.ReadAllBytes(Data("house.ifc")), project.OwnerEMail, "secret", project.ID, "X-Format", format);
        if (wait)
            Until(() => Post<AppProjectList>("Projects", new AppUser(), project.OwnerEMail, "secret").Projects.First(p => p.ID == project.ID).Status != AppProjectStatus.ConversionInProgress);
    }

    /** The registration code that the service mailed last to that e-mail. */
    protected string MailedCode(string email)
    {
        lock (Printed)
            return Printed.Last(line => line.StartsWith("MAIL to " + email + ": registration code ")).Split(' ').Last();
    }

    /** Registers with the code that the service mails. */
    protected AppUser Register(string email, string password = "secret", string name = "Anna")
    {
        Post<AppUser>("RegistrationCode", new AppUser { EMail = email, Name = name });
        // The code is read right after the first request returns, so the service must have printed
        // the mail by then.
        return Post<AppUser>("Register", new AppUser { EMail = email, PasswordHash = AppData.ToSha256(password), Name = name, RegistrationCode = MailedCode(email) });
    }

    protected AppProject CreateProject(string email, string name, AppProjectType type = AppProjectType.Premium, string password = "secret")
    {
        return Post<AppProject>("CreateProject", new AppProject { Name = name, Type = type }, email, password);
    }

    /** Logs in through the start screen, as a person does, and waits for the projects page. */
    protected void LogIn(string email, string password = "secret")
    {
        Do("type App/StartScreen/loginPanel_email " + email);
        Do("type App/StartScreen/loginPanel_password " + password);
        Do("call App OnLoginClick");
        UntilShown("App/Body/ProjectsPage", "ProjectsPage/addButton");
    }
}
