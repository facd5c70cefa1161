/*
 * Shows non-modal toast windows, creating a new window on each call, for plain, headed, formatted
 * or resource-based text.
 */
using System;
using System.Windows;
using CalneVo.Interview.View;

namespace CalneVo.Interview.Services
{
    class ToastNotificationService : IToastNotificationService
    {

        public void Notify(String msg)
        {
            ToastNotificationWindow w = new ToastNotificationWindow {Message = {Text = msg}};
            w.Show();
        }

        public void NotifyWithHeader(String header, String msg)
        {
            ToastNotificationWindow w = new ToastNotificationWindow {Header = {Text = header}, Message = {Text = msg}};
            w.Show();
        }

        /// <summary>
        /// fmt goes through string.Format, so literal braces in it must be doubled.
        /// </summary>
        public void Notify(string fmt, params object[] parms)
        {
            Notify(string.Format(fmt, parms));
        }

        public void NotifyResource(string resourceName, params object[] parms)
        {
            // A missing key yields null, and a placeholder naming the key is shown instead. A
            // resource that is not a string makes the cast throw, and found text is always treated
            // as a format string.
            var s = (string)Application.Current.TryFindResource(resourceName);
            if (s != null)
            {
                Notify(s, parms);
            }
            else
            {
                Notify("<<< string resource {0} not found >>>", resourceName);
            }
        }
    }
}
