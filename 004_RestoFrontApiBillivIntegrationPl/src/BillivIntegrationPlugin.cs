/*
 * Wires the plugin into the host at construction. It builds one CustomerScreenHelper and hands it
 * to the cheque task processor, the plugins-menu button helper and the screen watcher, then
 * registers each of them with the host. Every registration returns an IDisposable that is kept in
 * _subscriptions so Dispose can undo them all. If any registration throws, the failure is logged,
 * a warning is shown and the plugin is shut down, while earlier registrations stay in the list.
 * Culture change notifications are applied to the current and default thread cultures.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.BillivIntegrationPlugin.BillivChequeTaskProcessors;
using Resto.Front.Api.BillivIntegrationPlugin.BillivScreens;
using Resto.Front.Api.BillivIntegrationPlugin.CustomerScreen;
using Resto.Front.Api.BillivIntegrationPlugin.Helpers;
using Resto.Front.Api.BillivIntegrationPlugin.Resources;

namespace Resto.Front.Api.BillivIntegrationPlugin
{
    [PluginLicenseModuleId(21067801)]
    sealed class BillivIntegrationPlugin : IFrontPlugin
    {
        private readonly CustomerScreenHelper _customerScreenHelper;

        /// <summary>
        /// Holds every host registration in the order it was made; Dispose walks it to release
        /// them.
        /// </summary>
        private readonly List<IDisposable> _subscriptions = new List<IDisposable>();

        public BillivIntegrationPlugin()
        {
            {
                // The second monitor is looked for first, because all three helpers below share
                // this instance.
                FindSecondMonitor(ref _customerScreenHelper);

                BillivChequeTaskProcessor billivChequeTaskProcessor = new BillivChequeTaskProcessor(_customerScreenHelper);
                PluginButtonHelper pluginButtonHelper = new PluginButtonHelper(_customerScreenHelper);
                BillivScreen billivScreen = new BillivScreen(_customerScreenHelper);
                try
                {
                    // The menu callback receives the view manager and receipt printer pair and
                    // forwards both to the helper.
                    _subscriptions.Add(PluginContext.Operations.AddButtonToPluginsMenu(
                      Resource.ShowLastQrReceipt,
                      x => pluginButtonHelper.ShowLastQrReceipt(x.Item1, x.Item2)
                      ));

                    _subscriptions.Add(PluginContext.Operations.RegisterChequeTaskProcessor(billivChequeTaskProcessor));
                    _subscriptions.Add(PluginContext.Notifications.ScreenChanged.Subscribe(billivScreen));
                    _subscriptions.Add(PluginContext.Notifications.CurrentCultureChanged.Subscribe(xc => ReinitializeCultureSubscribe(xc.Item1, xc.Item2)));
                    PluginContext.Operations.AddNotificationMessage(Resource.PluginStartedSuccessfully ?? "", "BillivIntegrationPlugin");

                }
                catch (Exception e)
                {
                    PluginContext.Log.Error("Plugin Started Un Successfully: ERROR : " + e.Message);
                    PluginContext.Operations.AddWarningMessage(Resource.PluginStartedUnSuccessfully ?? "", "BillivIntegrationPlugin");
                    PluginContext.Shutdown();
                }

            }
        }

        private void FindSecondMonitor(ref CustomerScreenHelper customerScreenHelper)
        {
            // Looked for once, so that the plugin also starts with one monitor: the cheques still
            // go to Billiv, and the menu button tells the cashier that no second monitor is there.
            customerScreenHelper = new CustomerScreenHelper();
        }

        public void Dispose()
        {
            if (_subscriptions != null)
                foreach (var subscription in _subscriptions)
                    subscription?.Dispose();

        }

        /// <summary>
        /// Applies the culture pair from a notification, falling back to the terminal's own
        /// settings when both values are null.
        /// </summary>
        private void ReinitializeCultureSubscribe(System.Globalization.CultureInfo culture = null, System.Globalization.CultureInfo uiCulture = null)
        {
            if (culture == null && uiCulture == null)
            {
                var termSettings = PluginContext.Operations.GetHostTerminalSettings();
                culture = termSettings.Culture;
                uiCulture = termSettings.UICulture;
            }

            System.Globalization.CultureInfo.CurrentCulture = culture;
            System.Globalization.CultureInfo.CurrentUICulture = uiCulture;
            // The default thread cultures make threads started later use the same culture, not
            // only the thread handling this notification.
            System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
            System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = uiCulture;
        }
    }
}
