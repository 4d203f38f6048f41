// Stand-in for the Firebase Unity SDK (Firebase, Firebase.Messaging): no service is reached. The token is made
// once and kept in the data folder; the player's `push TITLE|BODY` command delivers a message.
using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace Firebase
{
    public enum DependencyStatus
    {
        Available
    }

    public sealed class FirebaseApp
    {
        FirebaseApp()
        {
        }

        public static FirebaseApp DefaultInstance { get; } = new FirebaseApp();

        /// <summary>
        /// Always Available in this stub, unlike Firebase, which can report missing or outdated
        /// dependencies on Android.
        /// </summary>
        public static Task<DependencyStatus> CheckAndFixDependenciesAsync() => Task.FromResult(DependencyStatus.Available);
    }
}

namespace Firebase.Messaging
{
    public sealed class TokenReceivedEventArgs : EventArgs
    {
        public TokenReceivedEventArgs(string token)
        {
            Token = token;
        }

        public string Token { get; }
    }

    public sealed class FirebaseNotification
    {
        public string Title { get; internal set; }
        public string Body { get; internal set; }
    }

    public sealed class FirebaseMessage
    {
        public string From { get; internal set; }
        public FirebaseNotification Notification { get; internal set; }
    }

    public sealed class MessageReceivedEventArgs : EventArgs
    {
        public MessageReceivedEventArgs(FirebaseMessage message)
        {
            Message = message;
        }

        public FirebaseMessage Message { get; }
    }

    public static class FirebaseMessaging
    {
        static FirebaseMessaging()
        {
            Player.Commands["push"] = Push;
        }

        // The token never changes here, so this is not raised.
#pragma warning disable CS0067
        public static event EventHandler<TokenReceivedEventArgs> TokenReceived;
#pragma warning restore CS0067
        public static event EventHandler<MessageReceivedEventArgs> MessageReceived;

        public static Task<string> GetTokenAsync()
        {
            string file = Path.Combine(Application.persistentDataPath, "firebase-token.txt");
            if (!File.Exists(file))
            {
                File.WriteAllText(file, Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"));
            }
            return Task.FromResult(File.ReadAllText(file).Trim());
        }

        // `push TITLE|BODY`: a notification arrives (on the main thread, between frames).
        static string Push(string args)
        {
            int bar = args.IndexOf('|');
            if (bar < 0)
            {
                throw new ArgumentException("usage: push TITLE|BODY");
            }
            FirebaseNotification n = new FirebaseNotification { Title = args.Substring(0, bar), Body = args.Substring(bar + 1) };
            // From is a fixed string here; in Firebase it names the sender.
            MessageReceivedEventArgs e = new MessageReceivedEventArgs(new FirebaseMessage { From = "firebase", Notification = n });
            // A handler of a destroyed object (a scene loaded since) fails on the object, as in the engine.
            foreach (EventHandler<MessageReceivedEventArgs> handler in MessageReceived?.GetInvocationList() ?? new Delegate[0])
            {
                if (handler.Target is UnityEngine.Object o && o == null)
                {
                    throw new InvalidOperationException("message handler of a destroyed " + o.GetType().Name);
                }
                handler(null, e);
            }
            return null;
        }
    }
}
