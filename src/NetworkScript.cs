/*
 * Runs the app's HTTP traffic with one backend. The request methods start a new background thread
 * that sends a POST to BASE_URL plus an action name, with identity, project and culture headers,
 * and a body made of an XML-serialized object, raw bytes or a file. The thread then either
 * deserializes the XML reply or writes the reply body to a file. Worker threads do not call the
 * caller's callbacks; they queue closures on the shared methodsToInvoke list under its lock, and
 * Update drains that list each frame, so callbacks run on Unity's main thread. Failures reach
 * errorCallback as strings: the status text, a CONNECTION_ERROR token, or an exception message.
 */
using System;
using System.Xml.Serialization;
using System.Net;
using System.Net.Security;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

/// <summary>
/// Must live on an active GameObject, because queued callbacks only fire when Unity calls Update on
/// it.
/// </summary>
public class NetworkScript : MonoBehaviour
{
	/// <summary>
	/// The trailing slash lets an action name be appended with no separator, so the action
	/// "UploadPicture" becomes BASE_URL followed by UploadPicture.
	/// </summary>
	public static string BASE_URL = "https://service.example/App/";
	public static string BASE_LINKURL = "https://service.example/";

	/// <summary>
	/// Holds callbacks posted by worker threads until the main thread runs them; the list also
	/// serves as its own lock object, and every read or write goes through lock (methodsToInvoke).
	/// </summary>
	private List<Action> methodsToInvoke = new List<Action>();

	/// <summary>
	/// Static handle for other code to reach the component; Awake sets it so it is ready before
	/// other components' Start methods run.
	/// </summary>
	public static NetworkScript current;
	void Awake()
	{
		current = this;
	}

	void Start()
	{
		current = this;
		// Adds a process-wide TLS check that returns true only when the certificate chain raised
		// no policy errors.
		ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, sslPolicyErrors) =>
		{
			return sslPolicyErrors == SslPolicyErrors.None;
		};
	}

	void Update()
	{
		lock (methodsToInvoke)
		{
			// Iterating a ToArray snapshot lets each entry be removed from the live list without
			// breaking the enumeration. Callbacks run while the lock is held, so worker threads
			// that finish meanwhile wait to enqueue.
			foreach (var method in methodsToInvoke.ToArray())
			{
				methodsToInvoke.Remove(method);
				method.Invoke();
			}
		}
	}

	/// <summary>
	/// Passes a null projectID, so the request goes out without an X-Project header.
	/// </summary>
	public void SendRequest<T>(string action, object obj, Action<T> resultCallback, Action<string> errorCallback, bool giveExactErrorMessage = false)
	{
		SendRequest<T>(null, action, obj, resultCallback, errorCallback, giveExactErrorMessage);
	}

	/// <summary>
	/// Posts obj as XML and hands the reply, deserialized as T, to resultCallback on the main
	/// thread. Every failure path goes to errorCallback instead, so exactly one of the two
	/// callbacks is queued per call.
	/// </summary>
	public void SendRequest<T>(string projectID, string action, object obj, Action<T> resultCallback, Action<string> errorCallback, bool giveExactErrorMessage = false)
	{
		new Thread(new ThreadStart(() => {
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(BASE_URL + action);
				request.Method = "POST";
				// This is the only method here that tolerates a missing user; it sends the request
				// without X-User and X-Auth headers.
				if (AppData.current.User != null)
				{
					request.Headers.Add("X-User", AppData.current.User.EMail);
					request.Headers.Add("X-Auth", AppData.current.User.PasswordHash);
				}
				if (!string.IsNullOrEmpty(projectID))
				{
					request.Headers.Add("X-Project", projectID);
				}
				request.Headers.Add("X-Culture", CultureInfo.CurrentCulture.Name);
				// Serializes by obj's runtime type, not by a declared type. A null obj throws
				// inside the thread and reaches the general catch, so its message goes to
				// errorCallback.
				XmlSerializer xmlSerializer = new XmlSerializer(obj.GetType());
				MemoryStream requestMemoryStream = new MemoryStream();
				xmlSerializer.Serialize(requestMemoryStream, obj);
				byte[] data = requestMemoryStream.ToArray();
				requestMemoryStream.Dispose();
				// ContentLength is set before the request stream is opened, so the byte count must
				// come from the finished serialized buffer.
				request.ContentLength = data.Length;
				request.GetRequestStream().Write(data, 0, data.Length);
				using var response = (HttpWebResponse)request.GetResponse();
				// Builds the error text from the status. For example, a 404 with an empty
				// description gives the enum name "NotFound".
				if (response.StatusCode != HttpStatusCode.OK)
				{
					string error = response.StatusDescription;
					if (string.IsNullOrEmpty(error))
					{
						error = response.StatusCode.ToString();
					}
					lock (methodsToInvoke)
					{
						// The closure captures error, so the string is fixed now and delivered
						// later, on the main thread.
						methodsToInvoke.Add(new Action(() => { errorCallback.Invoke(error); }));
					}
					return;
				}
				xmlSerializer = new XmlSerializer(typeof(T));
				// Reads the body as UTF-8 and casts it to T. A reply that does not match T's XML
				// shape throws, and the general catch reports the exception message.
				var resultObj = (T)xmlSerializer.Deserialize(new StreamReader(response.GetResponseStream(), Encoding.UTF8));
				response.Close();
				response.Dispose();
				lock (methodsToInvoke)
				{
					methodsToInvoke.Add(new Action(() => { resultCallback.Invoke(resultObj); }));
				}
			}
			catch (WebException e)
			{
				lock (methodsToInvoke)
				{
					methodsToInvoke.Add(new Action(() => {
						// Chosen when the callback runs, not when the error happens. Callers get
						// either the raw WebException text or the fixed token CONNECTION_ERROR,
						// which they can match on.
						if (giveExactErrorMessage) errorCallback.Invoke(e.Message);
						else errorCallback.Invoke("CONNECTION_ERROR");
					}));
				}
				// Logged right away on the worker thread, so the log entry appears before the
				// queued callback runs.
				Debug.LogError(e.Message);
			}
			catch (Exception e)
			{
				lock (methodsToInvoke)
				{
					// Covers non-network failures such as serialization errors, passing their
					// message through unchanged.
					methodsToInvoke.Add(new Action(() => { errorCallback.Invoke(e.Message); }));
				}
			}
		})).Start();
	}

	public void UploadFile(string action, AppProject project, string filepath, Action finishedCallback, Action<string> errorCallback)
	{
		// Byte limits by project tier: 104857600 (100 MiB) by default, 157286400 (150 MiB) for
		// Professional, 262144000 (250 MiB) for Premium and 1073741824 (1 GiB) for Unlimited.
		long limitFile = 104857600L;
		if (project.Type == AppProjectType.Professional) limitFile = 157286400L;
		else if (project.Type == AppProjectType.Premium) limitFile = 262144000L;
		else if (project.Type == AppProjectType.Unlimited) limitFile = 1073741824L;
		// Runs on the caller's thread, outside any try. If the path does not exist,
		// FileInfo.Length throws to the caller instead of reaching errorCallback.
		var fileInfo = new FileInfo(filepath);
		// The comparison is >=, so a file of exactly the limit is rejected. The error callback
		// here fires synchronously on the caller's thread, not through the queue.
		if (fileInfo.Length >= limitFile)
		{
			errorCallback.Invoke("License limit reached: IFC file size.");
			return;
		}
		new Thread(new ThreadStart(() => {
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(BASE_URL + action);
				request.Method = "POST";
				// Assumes a signed-in user. A null User throws here, and the general catch reports
				// the exception message.
				request.Headers.Add("X-User", AppData.current.User.EMail);
				request.Headers.Add("X-Auth", AppData.current.User.PasswordHash);
				request.Headers.Add("X-Project", project.ID);
				request.Headers.Add("X-Culture", CultureInfo.CurrentCulture.Name);
				// Removes a trailing ".bin" before taking the extension, so "Model.IFC.bin" gives
				// "Model.IFC" and then "ifc", and "plan.ifc" gives "ifc".
				var format = filepath.ToLower().EndsWith(".bin") ? filepath.Substring(0, filepath.Length - 4) : filepath;
				format = Path.GetExtension(format).ToLower().Trim( new[] {'.'} );
				request.Headers.Add("X-Format", format);
				using FileStream fs = new FileStream(filepath, FileMode.Open);
				request.ContentLength = fs.Length;
				// Streams the file in 1024-byte chunks rather than loading it whole; ContentLength
				// was taken from the file length first.
				fs.CopyTo(request.GetRequestStream(), 1024);
				var response = (HttpWebResponse)request.GetResponse();
				Debug.Log("HTTP-STATUS: " + response.StatusCode);
				fs.Close();
				fs.Dispose();
				if (response.StatusCode != HttpStatusCode.OK)
				{
					string error = response.StatusDescription;
					if (string.IsNullOrEmpty(error))
					{
						error = response.StatusCode.ToString();
					}
					lock (methodsToInvoke)
					{
						methodsToInvoke.Add(new Action(() => { errorCallback.Invoke(error); }));
					}
					return;
				}
				response.Close();
				response.Dispose();
				lock (methodsToInvoke)
				{
					// Queued as is, because it takes no arguments and needs no wrapping closure.
					methodsToInvoke.Add(finishedCallback);
				}
			}
			catch (WebException e)
			{
				lock (methodsToInvoke)
				{
					// Unlike the other methods, this adds the WebException message after the token
					// and a newline, so callers matching on the token must check the prefix.
					methodsToInvoke.Add(new Action(() => { errorCallback.Invoke("CONNECTION_ERROR:\n" + e.Message); }));
				}
			}
			catch (Exception e)
			{
				lock (methodsToInvoke)
				{
					Debug.LogError($"{e.GetType().Name}: {e.Message}");
					methodsToInvoke.Add(new Action(() => { errorCallback.Invoke(e.Message); }));
				}
			}
		})).Start();
	}

	public void UploadPicture(string projectID, byte[] data, string filename, PictureLocationType locationType, Vector3 location, string description, DateTime date, Action<AppPicture> finishedCallback, Action<string> errorCallback)
	{
		new Thread(new ThreadStart(() => {
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(BASE_URL + "UploadPicture");
				request.Method = "POST";
				request.Headers.Add("X-User", AppData.current.User.EMail);
				request.Headers.Add("X-Auth", AppData.current.User.PasswordHash);
				request.Headers.Add("X-Project", projectID);
				request.Headers.Add("X-Culture", CultureInfo.CurrentCulture.Name);
				request.Headers.Add("X-LocationType", locationType.ToString());
				// Uses the invariant culture so decimals always use a dot whatever the user's
				// locale. For example, (1.5, 2, -3) becomes "1.5;2;-3".
				request.Headers.Add("X-Location", string.Format(CultureInfo.InvariantCulture, "{0};{1};{2}", location.x, location.y, location.z));
				request.Headers.Add("X-Filename", filename);
				request.Headers.Add("X-Description", description);
				// Sends the date as a tick count, not a formatted string, so no time zone or
				// culture formatting is applied.
				request.Headers.Add("X-Date", date.Ticks.ToString());
				request.ContentLength = data.Length;
				request.GetRequestStream().Write(data, 0, data.Length);
				using var response = (HttpWebResponse)request.GetResponse();
				Debug.Log("HTTP-STATUS: " + response.StatusCode);
				if (response.StatusCode != HttpStatusCode.OK)
				{
					string error = response.StatusDescription;
					if (string.IsNullOrEmpty(error))
					{
						error = response.StatusCode.ToString();
					}
					lock (methodsToInvoke)
					{
						methodsToInvoke.Add(new Action(() => { errorCallback.Invoke(error); }));
					}
					return;
				}
				// The server echoes the stored picture as AppPicture XML, and that object is what
				// finishedCallback receives.
				var xmlSerializer = new XmlSerializer(typeof(AppPicture));
				var resultObj = (AppPicture)xmlSerializer.Deserialize(new StreamReader(response.GetResponseStream(), Encoding.UTF8));
				response.Close();
				response.Dispose();
				lock (methodsToInvoke)
				{
					methodsToInvoke.Add(new Action(() => { finishedCallback.Invoke(resultObj); }));
				}
			}
			catch (WebException e)
			{
				lock (methodsToInvoke)
				{
					methodsToInvoke.Add(new Action(() => { errorCallback.Invoke("CONNECTION_ERROR"); }));
				}
				Debug.LogError(e.Message);
			}
			catch (Exception e)
			{
				Debug.LogError($"{e.GetType().Name}: {e.Message}");
				lock (methodsToInvoke)
				{
					methodsToInvoke.Add(new Action(() => { errorCallback.Invoke(e.Message); }));
				}
			}
		})).Start();
	}

	public void UploadDocument(string projectID, byte[] data, string filename, DocumentLocationType locationType, Vector3 location, string description, DateTime date, Action<AppDocument> finishedCallback, Action<string> errorCallback)
	{
		new Thread(new ThreadStart(() => {
			try
			{
				// Checked inside the try, so the thrown message reaches errorCallback through the
				// general catch. 20971520 is 20 MiB, and a document of exactly that size is
				// rejected.
				if (data.Length >= 20971520) throw new Exception("File too large: max document size: 20 MB.");
				var request = (HttpWebRequest)WebRequest.Create(BASE_URL + "UploadDocument");
				request.Method = "POST";
				request.Headers.Add("X-User", AppData.current.User.EMail);
				request.Headers.Add("X-Auth", AppData.current.User.PasswordHash);
				request.Headers.Add("X-Project", projectID);
				request.Headers.Add("X-Culture", CultureInfo.CurrentCulture.Name);
				request.Headers.Add("X-LocationType", locationType.ToString());
				request.Headers.Add("X-Location", string.Format(CultureInfo.InvariantCulture, "{0};{1};{2}", location.x, location.y, location.z));
				request.Headers.Add("X-Filename", filename);
				request.Headers.Add("X-Description", description);
				request.Headers.Add("X-Date", date.Ticks.ToString());
				request.ContentLength = data.Length;
				request.GetRequestStream().Write(data, 0, data.Length);
				using var response = (HttpWebResponse)request.GetResponse();
				Debug.Log("HTTP-STATUS: " + response.StatusCode);
				if (response.StatusCode != HttpStatusCode.OK)
				{
					string error = response.StatusDescription;
					if (string.IsNullOrEmpty(error))
					{
						error = response.StatusCode.ToString();
					}
					lock (methodsToInvoke)
					{
						methodsToInvoke.Add(new Action(() => { errorCallback.Invoke(error); }));
					}
					return;
				}
				var xmlSerializer = new XmlSerializer(typeof(AppDocument));
				var resultObj = (AppDocument)xmlSerializer.Deserialize(new StreamReader(response.GetResponseStream(), Encoding.UTF8));
				response.Close();
				response.Dispose();
				lock (methodsToInvoke)
				{
					methodsToInvoke.Add(new Action(() => { finishedCallback.Invoke(resultObj); }));
				}
			}
			catch (WebException e)
			{
				lock (methodsToInvoke)
				{
					methodsToInvoke.Add(new Action(() => { errorCallback.Invoke("CONNECTION_ERROR"); }));
				}
				Debug.LogError(e.Message);
			}
			catch (Exception e)
			{
				Debug.LogError($"{e.GetType().Name}: {e.Message}");
				lock (methodsToInvoke)
				{
					methodsToInvoke.Add(new Action(() => { errorCallback.Invoke(e.Message); }));
				}
			}
		})).Start();
	}

	public void DownloadPictureContent(string projectID, string pictureid, string filepath, Action finishedCallback, Action<string> errorCallback)
	{
		new Thread(new ThreadStart(() => {
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(BASE_URL + "PictureContent");
				request.Method = "POST";
				request.Headers.Add("X-User", AppData.current.User.EMail);
				request.Headers.Add("X-Auth", AppData.current.User.PasswordHash);
				request.Headers.Add("X-Project", projectID);
				request.Headers.Add("X-Picture", pictureid);
				request.Headers.Add("X-Culture", CultureInfo.CurrentCulture.Name);
				// The body is just the project ID in UTF-8, the same value as the X-Project
				// header; the picture is selected by X-Picture.
				var data = Encoding.UTF8.GetBytes(projectID);
				request.ContentLength = data.Length;
				request.GetRequestStream().Write(data, 0, data.Length);
				using var response = (HttpWebResponse)request.GetResponse();
				Debug.Log("HTTP-STATUS: " + response.StatusCode);
				if (response.StatusCode != HttpStatusCode.OK)
				{
					string error = response.StatusDescription;
					if (string.IsNullOrEmpty(error))
					{
						error = response.StatusCode.ToString();
					}
					lock (methodsToInvoke)
					{
						methodsToInvoke.Add(new Action(() => { errorCallback.Invoke(error); }));
					}
					return;
				}
				// FileMode.Create overwrites an existing file at filepath or creates a new one.
				// The file is written only after a 200 status.
				using var fs = new FileStream(filepath, FileMode.Create);
				response.GetResponseStream().CopyTo(fs);
				fs.Flush();
				fs.Close();
				fs.Dispose();
				response.Close();
				response.Dispose();
				// Queued only after the whole body has been copied and the file closed, so the
				// callback can open the file at once.
				lock (methodsToInvoke) { methodsToInvoke.Add(finishedCallback); }
			}
			catch (WebException e)
			{
				lock (methodsToInvoke)
				{
					methodsToInvoke.Add(new Action(() => { errorCallback.Invoke("CONNECTION_ERROR"); }));
				}
				Debug.LogError(e.Message);
			}
			catch (Exception e)
			{
				Debug.LogError($"{e.GetType().Name}: {e.Message}");
				lock (methodsToInvoke)
				{
					methodsToInvoke.Add(new Action(() => { errorCallback.Invoke(e.Message); }));
				}
			}
		})).Start();
	}

	public void DownloadFile(string action, string projectID, string filepath, Action finishedCallback, Action<string> errorCallback)
	{
		new Thread(new ThreadStart(() => {
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(BASE_URL + action);
				request.Method = "POST";
				request.Headers.Add("X-User", AppData.current.User.EMail);
				request.Headers.Add("X-Auth", AppData.current.User.PasswordHash);
				request.Headers.Add("X-Project", projectID);
				request.Headers.Add("X-Culture", CultureInfo.CurrentCulture.Name);
				// Same body as the picture download: the project ID bytes. The action name passed
				// in selects which server file comes back.
				var data = Encoding.UTF8.GetBytes(projectID);
				request.ContentLength = data.Length;
				request.GetRequestStream().Write(data, 0, data.Length);
				using var response = (HttpWebResponse)request.GetResponse();
				Debug.Log("HTTP-STATUS: " + response.StatusCode);
				if (response.StatusCode != HttpStatusCode.OK)
				{
					string error = response.StatusDescription;
					if (string.IsNullOrEmpty(error))
					{
						error = response.StatusCode.ToString();
					}
					lock (methodsToInvoke)
					{
						methodsToInvoke.Add(new Action(() => { errorCallback.Invoke(error); }));
					}
					return;
				}
				// Replaces whatever is at filepath with the response body.
				using var fs = new FileStream(filepath, FileMode.Create);
				response.GetResponseStream().CopyTo(fs);
				fs.Flush();
				fs.Close();
				fs.Dispose();
				response.Close();
				response.Dispose();
				lock (methodsToInvoke) { methodsToInvoke.Add(finishedCallback); }
			}
			catch (WebException e)
			{
				lock (methodsToInvoke)
				{
					methodsToInvoke.Add(new Action(() => { errorCallback.Invoke("CONNECTION_ERROR"); }));
				}
				Debug.LogError(e.Message);
			}
			catch (Exception e)
			{
				Debug.LogError($"{e.GetType().Name}: {e.Message}");
				lock (methodsToInvoke)
				{
					methodsToInvoke.Add(new Action(() => { errorCallback.Invoke(e.Message); }));
				}
			}
		})).Start();
	}

	public void DownloadDocument(string action, string projectID, string documentID, string filepath, Action finishedCallback, Action<string> errorCallback)
	{
		new Thread(new ThreadStart(() => {
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(BASE_URL + action);
				request.Method = "POST";
				request.Headers.Add("X-User", AppData.current.User.EMail);
				request.Headers.Add("X-Auth", AppData.current.User.PasswordHash);
				request.Headers.Add("X-Project", projectID);
				// Differs from DownloadFile only in this X-Document header, which names the
				// document to fetch.
				request.Headers.Add("X-Document", documentID);
				request.Headers.Add("X-Culture", CultureInfo.CurrentCulture.Name);
				var data = Encoding.UTF8.GetBytes(projectID);
				request.ContentLength = data.Length;
				request.GetRequestStream().Write(data, 0, data.Length);
				using var response = (HttpWebResponse)request.GetResponse();
				Debug.Log("HTTP-STATUS: " + response.StatusCode);
				if (response.StatusCode != HttpStatusCode.OK)
				{
					string error = response.StatusDescription;
					if (string.IsNullOrEmpty(error))
					{
						error = response.StatusCode.ToString();
					}
					lock (methodsToInvoke)
					{
						methodsToInvoke.Add(new Action(() => { errorCallback.Invoke(error); }));
					}
					return;
				}
				using var fs = new FileStream(filepath, FileMode.Create);
				response.GetResponseStream().CopyTo(fs);
				fs.Flush();
				fs.Close();
				fs.Dispose();
				response.Close();
				response.Dispose();
				lock (methodsToInvoke) { methodsToInvoke.Add(finishedCallback); }
			}
			catch (WebException e)
			{
				lock (methodsToInvoke)
				{
					methodsToInvoke.Add(new Action(() => { errorCallback.Invoke("CONNECTION_ERROR"); }));
				}
				Debug.LogError(e.Message);
			}
			catch (Exception e)
			{
				Debug.LogError($"{e.GetType().Name}: {e.Message}");
				lock (methodsToInvoke)
				{
					methodsToInvoke.Add(new Action(() => { errorCallback.Invoke(e.Message); }));
				}
			}
		})).Start();
	}

	public void DownloadReportPdf(string projectID, string reportID, string filepath, Action finishedCallback, Action<string> errorCallback)
	{
		new Thread(new ThreadStart(() => {
			try
			{
				// Fixed action name. The report is selected by the X-DailyReport header, and its
				// bytes are saved as is to filepath.
				var request = (HttpWebRequest)WebRequest.Create(BASE_URL + "DownloadReport");
				request.Method = "POST";
				request.Headers.Add("X-User", AppData.current.User.EMail);
				request.Headers.Add("X-Auth", AppData.current.User.PasswordHash);
				request.Headers.Add("X-Project", projectID);
				request.Headers.Add("X-DailyReport", reportID);
				request.Headers.Add("X-Culture", CultureInfo.CurrentCulture.Name);
				var data = Encoding.UTF8.GetBytes(projectID);
				request.ContentLength = data.Length;
				request.GetRequestStream().Write(data, 0, data.Length);
				using var response = (HttpWebResponse)request.GetResponse();
				Debug.Log("HTTP-STATUS: " + response.StatusCode);
				if (response.StatusCode != HttpStatusCode.OK)
				{
					string error = response.StatusDescription;
					if (string.IsNullOrEmpty(error))
					{
						error = response.StatusCode.ToString();
					}
					lock (methodsToInvoke)
					{
						methodsToInvoke.Add(new Action(() => { errorCallback.Invoke(error); }));
					}
					return;
				}
				using var fs = new FileStream(filepath, FileMode.Create);
				response.GetResponseStream().CopyTo(fs);
				fs.Flush();
				fs.Close();
				fs.Dispose();
				response.Close();
				response.Dispose();
				lock (methodsToInvoke)
				{
					// Runs on the main thread once the report file is fully written and closed.
					methodsToInvoke.Add(finishedCallback);
				}
			}
			catch (WebException e)
			{
				lock (methodsToInvoke)
				{
					methodsToInvoke.Add(new Action(() => { errorCallback.Invoke("CONNECTION_ERROR"); }));
				}
				Debug.LogError(e.Message);
			}
			catch (Exception e)
			{
				Debug.LogError($"{e.GetType().Name}: {e.Message}");
				lock (methodsToInvoke)
				{
					methodsToInvoke.Add(new Action(() => { errorCallback.Invoke(e.Message); }));
				}
			}
		})).Start();
	}
}
