// Stand-in for the Windows Runtime (Windows.winmd), which can't run here: only the members
// that LEPToastLnc calls. A toast is shown as one line on standard output; the user's answer
// is read from standard input once the program waits in its message loop:
// "activate" (a click on the toast), "activate ARGS" (a click on an action button) or "dismiss".
// The installed packages are read from the LEPTOASTLNC_PACKAGES variable (';' between family names).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Windows.ApplicationModel;
using Windows.Data.Xml.Dom;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Data.Xml.Dom
{
    public class XmlDocument : System.Xml.XmlDocument
    {
        public override System.Xml.XmlElement CreateElement(string prefix, string localName, string namespaceURI)
        {
            return new XmlElement(prefix, localName, namespaceURI, this);
        }
    }

    public class XmlElement : System.Xml.XmlElement
    {
        internal XmlElement(string prefix, string localName, string namespaceURI, XmlDocument doc)
            : base(prefix, localName, namespaceURI, doc)
        {
        }
    }
}

namespace Windows.ApplicationModel
{
    public class PackageId
    {
        public string FamilyName { get; internal set; }
    }

    public class Package
    {
        public PackageId Id { get; internal set; }
    }
}

namespace Windows.Management.Deployment
{
    public class PackageManager
    {
        /// <summary>
        /// The user security ID is ignored here; the real PackageManager returns the packages of
        /// that user, or of the current user when the ID is empty.
        /// </summary>
        public IEnumerable<Package> FindPackagesForUser(string userSecurityId)
        {
            string names = Environment.GetEnvironmentVariable("LEPTOASTLNC_PACKAGES") ?? string.Empty;
            return names.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => new Package() { Id = new PackageId() { FamilyName = name } })
                .ToList();
        }
    }
}

namespace Windows.UI.Notifications
{
    public enum ToastTemplateType
    {
        ToastText02
    }

    public class ToastActivatedEventArgs
    {
        public string Arguments { get; internal set; }
    }

    public class ToastDismissedEventArgs
    {
    }

    public class ToastFailedEventArgs
    {
    }

    public class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; }
        /// <summary>
        /// Stored but never read in this stub, so a toast never expires; the real notification
        /// stops showing the toast after this time.
        /// </summary>
        public DateTimeOffset? ExpirationTime { get; set; }
        public event TypedEventHandler<ToastNotification, object> Activated;
        public event TypedEventHandler<ToastNotification, ToastDismissedEventArgs> Dismissed;
        /// <summary>
        /// Never raised in this stub; the real notification raises it when the toast could not be
        /// shown.
        /// </summary>
        public event TypedEventHandler<ToastNotification, ToastFailedEventArgs> Failed;

        internal void Answer(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            if (words[0] == "activate")
            {
                string arguments = words.Length > 1 ? words[1] : Content.DocumentElement.GetAttribute("launch");
                Activated?.Invoke(this, new ToastActivatedEventArgs() { Arguments = arguments });
            }
            else if (words[0] == "dismiss")
            {
                Dismissed?.Invoke(this, new ToastDismissedEventArgs());
            }
        }
    }

    public class ToastNotifier
    {
        private readonly string _appId;

        internal ToastNotifier(string appId)
        {
            _appId = appId;
        }

        public void Show(ToastNotification notification)
        {
            Console.WriteLine("Toast " + _appId + ": " + notification.Content.OuterXml);
            EventHandler idle = null;
            idle = (sender, e) =>
            {
                // The message loop runs: hand each answer to it.
                Application.Idle -= idle;
                SynchronizationContext loop = SynchronizationContext.Current;
                Thread reader = new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null)
                    {
                        string answer = line;
                        loop.Post(state => notification.Answer(answer), null);
                    }
                });
                reader.IsBackground = true;
                reader.Start();
            };
            Application.Idle += idle;
        }
    }

    public static class ToastNotificationManager
    {
        public static XmlDocument GetTemplateContent(ToastTemplateType type)
        {
            XmlDocument template = new XmlDocument();
            template.LoadXml("<toast><visual><binding template=\"" + type + "\"><text id=\"1\"></text><text id=\"2\"></text></binding></visual></toast>");
            return template;
        }

        public static ToastNotifier CreateToastNotifier(string applicationId)
        {
            return new ToastNotifier(applicationId);
        }
    }
}
