/*
 * Shows a one-shot desktop notification chosen by the first command-line argument, then exits.
 * Main maps the argument to a launch type in iMsgType, checks which of three app package families
 * are installed, and either reports that as the exit code or goes on to show a toast. A
 * machine-wide named mutex makes sure only one instance shows a toast at a time. A named event is
 * opened so that a click on a toast can signal another process. Dock types get a custom toast from
 * Win10Toast. Otherwise the text goes to MessageDispatcher when the ENTERPRISE or VANTAGE package
 * is present, or to a local toast.
 */
using Lenovo.Modern.ImController.ImClient.Services;
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Windows.Data.Xml.Dom;
using Windows.Management.Deployment;
using Windows.UI.Notifications;
using Windows.ApplicationModel;
using MessageToast;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Linq;
using Microsoft.Win32;
using LEPToastLnc.Strings;

namespace LEPToastLnc
{
    internal static class Program
    {
        /// <summary>
        /// Application user model IDs passed to CreateToastNotifier, so the toast is shown under
        /// that app's identity.
        /// </summary>
        private const string LC_APP_ID = "E046963F.LenovoCompanion_k1h2ywk1493x8!App";
        private const string LP_APP_ID = "LenovoCorporation.LenovoSettings_4642shxvsv8s2!App";
        private const string LE_APP_ID = "E046963F.LenovoSettingsforEnterprise_k1h2ywk1493x8!App";
        /// <summary>
        /// The Global prefix puts these kernel objects in the machine-wide namespace, so processes
        /// in other sessions open the same mutex and events.
        /// </summary>
        private const string LEP_NOTICE_EVENT_ACTIVE = @"Global\LenovoSettingsPowerNotifyEvent";
        private const string LEP_NOTICE_EVENT_WIFI_DETECT = @"Global\LenovoSettingsPowerWiFiDetectEvent";
        private const string LEP_NOTICE_MUTEX = @"Global\LenovoSettingsPowerNotifyMutex";
        private const string ARGS_POWER = @"lenovo-settings:PARAM?section=PowerSection";
        private const string VANTAGE_PFN = @"E046963F.LenovoCompanion_k1h2ywk1493x8";
        private const string ENTERPRISE_PFN = @"E046963F.LenovoSettingsforEnterprise_k1h2ywk1493x8";
        private const string CORPORATION_PFN = @"LenovoCorporation.LenovoSettings_4642shxvsv8s2";
        /// <summary>
        /// Three minutes; it ends the message loop when no toast event arrives first.
        /// </summary>
        private const int APP_AUTO_CLOSING_TIMER = 180000; //ms
        /// <summary>
        /// Launch types set from the first argument; type 8 only queries install state and never
        /// shows a toast.
        /// </summary>
        private const int APP_LAUNCHED_TYPE_IMPORTANT = 1;
        private const int APP_LAUNCHED_TYPE_NORMAL = 2;
        private const int APP_LAUNCHED_TYPE_TABLETBASE = 3;
        private const int APP_LAUNCHED_TYPE_WIFI_DETECT_ON = 4;
        private const int APP_LAUNCHED_TYPE_WIFI_DETECT_OFF = 5;
        private const int APP_LAUNCHED_TYPE_DOCK_USBC = 6;
        private const int APP_LAUNCHED_TYPE_DOCK_TBT = 7;
        private const int APP_LAUNCHED_TYPE_UWP_INSTALLED = 8;
        private static Mutex myMutex;
        private static EventWaitHandle EventHandle;
        /// <summary>
        /// Used when no argument is given, so a bare launch shows the Wi-Fi-detect-off text and
        /// uses the Wi-Fi event.
        /// </summary>
        private static int iMsgType = APP_LAUNCHED_TYPE_WIFI_DETECT_OFF;
        /// <summary>
        /// Filled only by CheckUwpAppExist; read by Main and CreateWin10Toast to choose the
        /// delivery path and toast identity.
        /// </summary>
        private static bool IsVantageInstalled = false;
        private static bool IsEnterpriseInstalled = false;
        private static bool IsCorporationInstalled = false;

        /// <summary>
        /// Values are passed as int to MessageDispatcher, whose own AppVersion uses the same 0 and
        /// 1.
        /// </summary>
        enum AppVersion
        {
            VANTAGE = 0,
            ENTERPRISE = 1
        }

        /// <summary>
        /// Becomes the process exit code when the argument is IS_UWP_INSTALLED.
        /// </summary>
        enum UwpInstalled
        {
            NOTINSTALLED = 0,
            INSTALLED = 1
        }

        [STAThread]
        static void Main(string[] args)
        {
            // CompareTo is case-sensitive, so "normal" matches nothing; an unknown argument exits
            // at once with exit code 0, and extra arguments are ignored.
            if (args.Length > 0)
            {
                if (0 == args[0].CompareTo("IMPORTANT"))
                {
                    iMsgType = APP_LAUNCHED_TYPE_IMPORTANT;
                }
                else if (0 == args[0].CompareTo("NORMAL"))
                {
                    iMsgType = APP_LAUNCHED_TYPE_NORMAL;
                }
                else if (0 == args[0].CompareTo("WIFI_DETECT_ON"))
                {
                    iMsgType = APP_LAUNCHED_TYPE_WIFI_DETECT_ON;
                }
                else if (0 == args[0].CompareTo("WIFI_DETECT_OFF"))
                {
                    iMsgType = APP_LAUNCHED_TYPE_WIFI_DETECT_OFF;
                }
                else if (0 == args[0].CompareTo("TABLETBASE"))
                {
                    iMsgType = APP_LAUNCHED_TYPE_TABLETBASE;
                }
                else if (0 == args[0].CompareTo("DOCK_USBC"))
                {
                    iMsgType = APP_LAUNCHED_TYPE_DOCK_USBC;
                }
                else if (0 == args[0].CompareTo("DOCK_TBT"))
                {
                    iMsgType = APP_LAUNCHED_TYPE_DOCK_TBT;
                }
                else if (0 == args[0].CompareTo("IS_UWP_INSTALLED"))
                {
                    iMsgType = APP_LAUNCHED_TYPE_UWP_INSTALLED;
                }
                else {
                    return;
                }
            }

            // Must run before the install query below and before the delivery branch, both of
            // which read the three flags.
            CheckUwpAppExist();

            // For example, with only the CORPORATION family installed the exit code is 1; with
            // none of the three it is 0.
            if (APP_LAUNCHED_TYPE_UWP_INSTALLED == iMsgType)
            {
                //There are several UWP contain the settings name in app name.
                //Only to check 3 of them use full PFN to avoid confuse.
                if (IsEnterpriseInstalled || IsVantageInstalled || IsCorporationInstalled)
                {
                    Environment.ExitCode = (int)UwpInstalled.INSTALLED;
                }
                else
                {
                    Environment.ExitCode = (int)UwpInstalled.NOTINSTALLED;
                }
                return;
            }

            // The ACL grants Everyone Synchronize and Modify so that instances under other
            // accounts can open and wait on the same mutex; any failure here exits without showing
            // anything.
            bool bCreateNew;
            try
            {
                MutexAccessRule mutex_access = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.Synchronize | MutexRights.Modify, AccessControlType.Allow);
                MutexSecurity mutex_security = new MutexSecurity();
                mutex_security.AddAccessRule(mutex_access);
                myMutex = new Mutex(false, LEP_NOTICE_MUTEX, out bCreateNew, mutex_security);
            }
            catch (Exception)
            {
                return;
            }

            // Determine whether this instance of the application is the only instance.
            try
            {
                // A zero timeout makes WaitOne return at once; false means another instance holds
                // the mutex, so this one closes its handle and exits.
                if (!myMutex.WaitOne(0, false))
                {
                    myMutex.Close();
                    return;
                }
            }
            catch (AbandonedMutexException)
            {
                //If last instance has crash without release the mutex, this exception might rise	
                myMutex.ReleaseMutex();
                myMutex.Close();
                return;
            }
            catch (Exception)
            {
                myMutex.Close();
                return;
            }

            try
            {
                // The manual-reset event starts unsignalled when created, or the existing one is
                // opened; Wi-Fi types use a separate name so their clicks signal a different
                // listener. It is set only in ToastActivated and never reset here.
                EventWaitHandleSecurity event_security = new EventWaitHandleSecurity();
                SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                event_security.AddAccessRule(new EventWaitHandleAccessRule(everyone, EventWaitHandleRights.Synchronize | EventWaitHandleRights.Modify, AccessControlType.Allow));
                if (iMsgType == APP_LAUNCHED_TYPE_WIFI_DETECT_ON || iMsgType == APP_LAUNCHED_TYPE_WIFI_DETECT_OFF)
                {
                    EventHandle = new EventWaitHandle(false, EventResetMode.ManualReset, LEP_NOTICE_EVENT_WIFI_DETECT, out bCreateNew, event_security);
                }
                else
                {
                    EventHandle = new EventWaitHandle(false, EventResetMode.ManualReset, LEP_NOTICE_EVENT_ACTIVE, out bCreateNew, event_security);
                }
            }
            catch (Exception)
            {
                // The mutex was acquired above, so it is released before exiting to let a later
                // instance take it.
                myMutex.ReleaseMutex();
                myMutex.Close();
                return;
            }


              // Dock types always use the custom toast whatever is installed; other types prefer
              // ENTERPRISE over VANTAGE and fall back to ShowToast.
              if (iMsgType == APP_LAUNCHED_TYPE_DOCK_USBC || iMsgType == APP_LAUNCHED_TYPE_DOCK_TBT)
               {
                  // USB-C / TBT Dock
                  // launch custom toast msg
                  if (Win10Toast.CreateWin10Toast(iMsgType) == true)
                  {
                     // The message loop keeps the process alive so the toast handlers can run; the
                     // first of a toast event or the 3-minute timer calls Application.Exit.
                     new System.Windows.Forms.Timer() { Interval = APP_AUTO_CLOSING_TIMER, Enabled = true }.Tick += ToastEventTimer;
                     Application.Run();
                  }
               }
            else if (IsEnterpriseInstalled)
            {
                // Wait blocks until dispatch ends; no message loop or toast handlers are involved
                // on this path.
                ShowToastByImcPluginAsync((int)AppVersion.ENTERPRISE).Wait();
            }
            else if (IsVantageInstalled)
            {
                ShowToastByImcPluginAsync((int)AppVersion.VANTAGE).Wait();
            }
            else
            {
                if (ShowToast())
                {
                    new System.Windows.Forms.Timer() { Interval = APP_AUTO_CLOSING_TIMER, Enabled = true }.Tick += ToastEventTimer;
                    Application.Run();
                }
            }

            // Reached after every delivery path, including when no toast was shown, so the event
            // and mutex are always released here.
            EventHandle.Close();
            myMutex.ReleaseMutex();
            myMutex.Close();
        }

        /// <summary>
        /// Maps the launch type to resource text; TABLETBASE reuses the normal notice. Exceptions
        /// are swallowed, so the caller's Wait always returns normally.
        /// </summary>
        async static Task ShowToastByImcPluginAsync(int version)
        {
            try
            {
                string message = "";
                if (iMsgType == APP_LAUNCHED_TYPE_IMPORTANT)
                {
                    message = Resource.TOAST_IMPORTANT_NOTICE;
                }
                else if (iMsgType == APP_LAUNCHED_TYPE_NORMAL)
                {
                    message = Resource.TOAST_NORMAL_NOTICE;
                }
                else if (iMsgType == APP_LAUNCHED_TYPE_WIFI_DETECT_ON)
                {
                    message = Resource.TOAST_WIFI_DETECT_ON_NOTICE;
                }
                else if (iMsgType == APP_LAUNCHED_TYPE_WIFI_DETECT_OFF)
                {
                    message = Resource.TOAST_WIFI_DETECT_OFF_NOTICE;
                }
                else if (iMsgType == APP_LAUNCHED_TYPE_TABLETBASE)
                {
                    message = Resource.TOAST_NORMAL_NOTICE;
                }
                MessageDispatcher dispatcher = new MessageDispatcher();
                await dispatcher.SendToastMessageAsync(message, version);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Matches installed packages by exact family name; on any exception the flags keep their
        /// default false.
        /// </summary>
        static void CheckUwpAppExist()
        {
            PackageManager pm = new PackageManager();
            try
            {
                var packages = pm.FindPackagesForUser(string.Empty);
                IsEnterpriseInstalled = packages?.Any(val => val.Id.FamilyName == ENTERPRISE_PFN) ?? false;
                IsVantageInstalled = packages?.Any(val => val.Id.FamilyName == VANTAGE_PFN) ?? false;
                IsCorporationInstalled = packages?.Any(val => val.Id.FamilyName == CORPORATION_PFN) ?? false;
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Returns true only after Show is called; false when a resource lookup or notifier
        /// creation throws. True makes Main enter the message loop.
        /// </summary>
        static bool ShowToast()
        {
            XmlDocument toastXml;
            toastXml = ToastNotificationManager.GetTemplateContent(ToastTemplateType.ToastText02);

            if (Thread.CurrentThread.CurrentUICulture.CompareInfo.LCID == 3076)
            {
                // Shard same resouce string between Traditional Chinese and HongKong China
                // #define LANGID_STRINGS_CURRENT_LCID 0x0c04  //Chinese (Hong Kong S.A.R.)
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-TW");
            }

            string title = "";
            string txtMessage = "";
            try
            {
                title = Resource.LE_TITLE;

                if (iMsgType == APP_LAUNCHED_TYPE_IMPORTANT)
                {
                    txtMessage = Resource.TOAST_IMPORTANT_NOTICE;
                }
                else if (iMsgType == APP_LAUNCHED_TYPE_NORMAL)
                {
                    txtMessage = Resource.TOAST_NORMAL_NOTICE;
                }
                else if (iMsgType == APP_LAUNCHED_TYPE_WIFI_DETECT_ON)
                {
                    txtMessage = Resource.TOAST_WIFI_DETECT_ON_NOTICE;
                }
                else if (iMsgType == APP_LAUNCHED_TYPE_WIFI_DETECT_OFF)
                {
                    txtMessage = Resource.TOAST_WIFI_DETECT_OFF_NOTICE;
                }
                else if (iMsgType == APP_LAUNCHED_TYPE_TABLETBASE)
                {
                    txtMessage = Resource.TOAST_NORMAL_NOTICE;
                }
            }
            catch (Exception)
            {
                return false;
            }
            ((XmlElement)toastXml?.GetElementsByTagName("toast")?[0])?.SetAttribute("duration", "Long");
            toastXml?.GetElementsByTagName("text")?[0]?.AppendChild(toastXml.CreateTextNode(title));
            toastXml?.GetElementsByTagName("text")?[1]?.AppendChild(toastXml.CreateTextNode(txtMessage));
            ((XmlElement)toastXml?.SelectSingleNode(@"/toast"))?.SetAttribute("launch", ARGS_POWER);

            ToastNotification powerToast = new ToastNotification(toastXml);
            powerToast.Activated += ToastActivated;
            powerToast.Dismissed += ToastDismissed;
            powerToast.Failed += ToastFailed;

            try
            {
                // Always the LP_APP_ID identity, whichever packages are installed.
                ToastNotifier notify = ToastNotificationManager.CreateToastNotifier(LP_APP_ID);
                notify?.Show(powerToast);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A dock-toast button click carries ARGS_HIDE_POPUP and stores the hide flag. A registry
        /// failure is ignored, so every activation still signals the event before ending the loop.
        /// </summary>
        static void ToastActivated(ToastNotification sender, Object e)
        {
            try
            {
                if ((e as ToastActivatedEventArgs)?.Arguments == Win10Toast.ARGS_HIDE_POPUP)
                {
                    Win10Toast.SetHidePopup(true);
                }
            }
            catch (Exception)
            {
            }

            EventHandle.Set();

            // Quit the message loop
            Application.Exit();
        }

        /// <summary>
        /// Ends the message loop without signalling the event, so a listener sees no activation.
        /// </summary>
        static void ToastDismissed(ToastNotification sender, ToastDismissedEventArgs e)
        {
            // Quit the message loop
            Application.Exit();
        }

        static void ToastFailed(ToastNotification sender, ToastFailedEventArgs e)
        {
            // Quit the message loop
            Application.Exit();
        }

        static void ToastEventTimer(object sender, EventArgs e)
        {
            // Quit the message loop
            Application.Exit();
        }

        /// <summary>
        /// Builds the dock toast and keeps a per-user registry flag that lets the user hide it
        /// through the toast's own button.
        /// </summary>
        private class Win10Toast
        {
            public const string REG_LSTOAST = @"Software\Lenovo\PWRMGRV\LSPToast";
            public const string REGVAL_USBC_POPUP = @"HideUsbCACWarning";
            public const int REGVAL_TRUE = 1;
            public const int REGVAL_FALSE = 0;

            public static readonly string ARGS_HIDE_POPUP = @"action=HidePopup";
            public const string ARG_DOCK_USBC = @"DOCK_USBC";
            public const string ARG_DOCK_TBT = @"DOCK_TBT";

            /// <summary>
            /// A missing key or value reads as 0 and shows the toast; 1 hides it; a non-integer
            /// value makes the cast throw, which falls to the default.
            /// </summary>
            public static bool IsShowToast()
            {
                try
                {
                    using (RegistryKey keyPolicy = Registry.CurrentUser.OpenSubKey(REG_LSTOAST))
                    {
                        object val = keyPolicy?.GetValue(REGVAL_USBC_POPUP) ?? 0;
                        if ((int)val == REGVAL_TRUE)
                        {
                            // Hide Toaster is True -> Disable Popup msg
                            return false;
                        }
                    }
                }
                catch (Exception)
                {
                    // use default = enable popup when any error
                }

                return true;
            }

            public static void SetHidePopup(bool val)
            {
                try
                {
                    // Opens the key writable, creating it when absent; an int value is written as
                    // a DWORD of 1 or 0.
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(REG_LSTOAST, true) ?? Registry.CurrentUser.CreateSubKey(REG_LSTOAST))
                    {
                        key?.SetValue(REGVAL_USBC_POPUP, val ? REGVAL_TRUE : REGVAL_FALSE);
                        key?.Flush();
                    }
                }
                catch (Exception)
                {
                    // Do nothing and reserve original / current value
                }
            }

            /// <summary>
            /// Returns false only when the user has hidden the popup; any type other than DOCK_USBC
            /// keeps the TBT title.
            /// </summary>
            public static bool CreateWin10Toast(int launchType)
            {
                if (Win10Toast.IsShowToast() == false)
                {
                    return false;
                }

                string titleMsg = Resource.DOCK_TITLE_TBT;
                if (launchType == Program.APP_LAUNCHED_TYPE_DOCK_USBC)
                {
                    titleMsg = Resource.DOCK_TITLE_USBC;
                }

                string bodyMsg = Resource.DOCK_MSG;
                string btnMsg = Resource.DOCK_BUTTON;

                string visualNode =
                        @"
<visual>
    <binding template='ToastGeneric'>
        <text>" + titleMsg + @"</text>
        <text>" + bodyMsg + @"</text>
    </binding>
</visual>";

                // The button's arguments equal ARGS_HIDE_POPUP, which ToastActivated compares
                // against; background activation delivers the click to this process's handler.
                string actionNode =
                        @"
<actions>
    <action
        content='" + btnMsg + @"'
        arguments='" + Win10Toast.ARGS_HIDE_POPUP + @"'
        activationType='background'/>
</actions>
";
                string toastXmlStr =
                        @"
<toast activationType='background'>
    " + visualNode + @"
    " + actionNode + @"
</toast>
";

                XmlDocument toastXml = new XmlDocument();
                toastXml.LoadXml(toastXmlStr);
                ToastNotification powerToast = new ToastNotification(toastXml);
                // The toast expires after 30 seconds, well before the 3-minute timer.
                powerToast.ExpirationTime = DateTime.Now.AddSeconds(30);
                powerToast.Activated += ToastActivated;
                powerToast.Dismissed += ToastDismissed;
                powerToast.Failed += ToastFailed;

                // Identity follows the same ENTERPRISE-then-VANTAGE priority as Main; true is
                // returned once Show has been called.
                if (IsEnterpriseInstalled)
                {
                    ToastNotifier notify = ToastNotificationManager.CreateToastNotifier(LE_APP_ID);
                    notify?.Show(powerToast);
                }
                else if (IsVantageInstalled)
                {
                    ToastNotifier notify = ToastNotificationManager.CreateToastNotifier(LC_APP_ID);
                    notify?.Show(powerToast);
                }
                else
                {
                    ToastNotifier notify = ToastNotificationManager.CreateToastNotifier(LP_APP_ID);
                    notify?.Show(powerToast);
                }
                return true;
            }
        }
    }
}
