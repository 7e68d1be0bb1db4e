/*
 * Emails subscribed users about one alert, or about a batch of alerts from a single definition. A
 * constructor stores either the alert or the list, and with a list the first element becomes the
 * representative alert. Perform builds the recipient list from the AlertManager subscriptions and
 * picks the plural or the single format to fill the subject and body fields. It then sends through
 * EMailHelper using the shared email settings. Perform returns without sending when there is no
 * alert or no recipient.
 */
using System;
using System.Collections.Generic;
using System.Text;

using BlackHen.Threading;
using Melretro.SQLelements.Common.Helpers;
using Melretro.SQLelements.Core.Repository.Data;
using TracerX;

namespace Melretro.SQLelements.Core.Alerts
{
    class AlertNotificationWorkItem : WorkItem
    {
        private AlertDefinition _alertDefinition;
        private List<Alert> _alerts;
        /// <summary>
        /// Drives the recipients, the subject's severity and instance name and the knowledge-base
        /// text, even when _alerts holds several alerts.
        /// </summary>
        private Alert _alert;
        private string _body;
        private string _subject;
        private static Logger _logX = Logger.GetLogger("AlertNotificationWorkItem");
        
        internal AlertNotificationWorkItem(AlertDefinition definition, Alert alert)
        {
            _alertDefinition = definition;
            _alert = alert;
        }

        internal AlertNotificationWorkItem(AlertDefinition definition, List<Alert> alerts)
        {
            _alertDefinition = definition;
            _alerts = alerts;
            // An empty list leaves _alert null, which makes Perform log a warning and send
            // nothing.
            if (_alerts.Count > 0)
                _alert = _alerts[0];
        }

        public override void Perform()
        {

            if (_alert == null)
            {
                _logX.Warn("Alert is null");
                return;
            }
            string sendTo = BuildToList(_alert);
            if (String.IsNullOrEmpty(sendTo))
            {
                _logX.Debug("No subscriptions for this alert");
                return;
            }
            // A list of exactly one alert takes the single format, the same as the single-alert
            // constructor.
            if (_alerts != null && _alerts.Count > 1)
                FormatMultiple();
            else
                FormatSingle();
            EmailSettings emailSettings = CoreSettings.emailSettings;
            EMailHelper emailMe = new EMailHelper(emailSettings) { ToList = sendTo };
            emailMe.SendEMail(_subject, _body);
        }

        private void FormatMultiple()
        {
            // Template.Plural is used as a format string that receives the alert count. For
            // example, three Critical alerts on instance SQL1 give "Critical: ", then Plural
            // formatted with 3, then " on SQL1"; severity and instance come from the first alert
            // only.
            _subject = _alert.Severity + ": " + String.Format(_alertDefinition.MetaData.Template.Plural, _alerts.Count);
            if (!String.IsNullOrEmpty(_alert.InstanceName))
                _subject += (" on " + _alert.InstanceName);
            var sb = new StringBuilder();
            foreach (var alert in _alerts)
            {
                sb.Append(_alertDefinition.GetFormattedTitle(alert));
                sb.Append("\n");
            }
            sb.Append("\n");
            // Only one knowledge-base section is appended, taken from the first alert.
            sb.Append(_alertDefinition.GetFormattedKB(_alert));
            _body = sb.ToString();
        }

        /// <summary>
        /// Formats the subject and the body (filling up the email title and description).
        /// </summary>
        protected void FormatSingle()
        {
            _subject = _alertDefinition.GetFormattedTitle(_alert);
            _body = _alertDefinition.GetFormattedPreview(_alert) + "\n\n" + _alertDefinition.GetFormattedKB(_alert);
        }

        /// <summary>
        /// Builds a list of email address that will receive the notification/email.
        /// This method checks the subscriptions of users from the AlertManager.
        /// </summary>
        /// <param name="alert">Alert contains alert info</param>
        /// <returns>Email addresses separated by semi-colon</returns>
        private static string BuildToList(Alert alert)
        {
            StringBuilder sb = new StringBuilder();
            AlertManager am = AlertManager.Default;
            UserAlertSubscriptionCollection subscriptions = am.Subscriptions;
            // The subscription and user-settings dictionaries are both read while holding
            // am.CacheLock.
            lock (am.CacheLock)
            {
                foreach (var subs in am.Subscriptions.Values)
                {
                    UserSettings userSettings;
                    // Subscriptions whose user has no settings entry, or whose settings have an
                    // empty email address, are skipped.
                    if (am.UserSettings.TryGetValue(subs.UserId, out userSettings))
                    {
                        if (String.IsNullOrEmpty(userSettings.EmailAddress))
                            continue;
                        // Opt-in is checked against the alert's instance, so a user can receive
                        // alerts for some instances and not others.
                        bool optIn = subs.GetOptIn(alert.Key.InstanceId);
                        if (optIn)
                        {
                            // Two opted-in users produce their two addresses separated by "; ".
                            // With none the result is an empty string, which Perform treats as no
                            // recipients.
                            if (sb.Length > 0)
                                sb.Append("; ");
                            sb.Append(userSettings.EmailAddress);
                        }
                    }
                }
            }
            return sb.ToString();
        }
    }
}
