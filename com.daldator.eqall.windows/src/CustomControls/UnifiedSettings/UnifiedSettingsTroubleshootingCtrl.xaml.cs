/*
 * Settings panel for troubleshooting, bound to its own TroubleshootingSettingsViewModel.
 * Initialize subscribes to log-level combo changes and Uninitialize, also run on unload, removes
 * that handler. A changed level is written to configuration, saved and then applied to the
 * LinphoneService. The other two handlers reset the combo to its first entry, then either build an
 * Outlook mail draft with system details and the log file attached, or open that log in Notepad.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using com.daldator.eqall.core.Model.Configuration;
using com.daldator.eqall.windows.ViewModel;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using ServiceManager = com.daldator.eqall.windows.Services.ServiceManager;
using _Application = Microsoft.Office.Interop.Outlook._Application;

namespace com.daldator.eqall.windows.CustomControls.UnifiedSettings
{
	public partial class UnifiedSettingsTroubleshootingCtrl : BaseUnifiedSettingsPanel
	{
		public TroubleshootingSettingsViewModel TroubleshootingSettings
		{
			get;
		}

		public UnifiedSettingsTroubleshootingCtrl()
		{
			TroubleshootingSettings = new TroubleshootingSettingsViewModel();
			InitializeComponent();
			// Set after InitializeComponent, so the XAML bindings resolve against the view model.
			DataContext = TroubleshootingSettings;
		}

		public override ISettingsViewModel GetViewModel()
		{
			return TroubleshootingSettings;
		}

		private void OnUnloaded(object sender, RoutedEventArgs e)
		{
			Uninitialize();
		}

		public override void Initialize()
		{
			base.Initialize();

			LogLevelComboBox.SelectionChanged += OnLoglevelChanged;
		}

		public override void Uninitialize()
		{
			LogLevelComboBox.SelectionChanged -= OnLoglevelChanged;
		}

		void OnLoglevelChanged(object sender, RoutedEventArgs e)
		{
			// Nothing is selected, so there is no level to apply.
			if (TroubleshootingSettings.SelectedLogLevel == null)
				return;

			// Acts only on a real change, so reselecting the current level neither rewrites nor
			// saves the configuration.
			if (TroubleshootingSettings.CurrentLogLevel != TroubleshootingSettings.SelectedLogLevel.Level)
			{
				TroubleshootingSettings.CurrentLogLevel = TroubleshootingSettings.SelectedLogLevel.Level;

				// The level is saved before it is applied to the running service.
				ServiceManager.Instance.ConfigurationService.Set(ConfSection.SECTION_TROUBLESHOOTING, ConfEntry.TROUBLESHOOTING_LOG_LEVEL, TroubleshootingSettings.CurrentLogLevel.ToString());
				ServiceManager.Instance.ConfigurationService.SaveConfig();

				ServiceManager.Instance.LinphoneService.SetLogLevel(TroubleshootingSettings.CurrentLogLevel);
			}
		}

		void OnSendLogs(object sender, RoutedEventArgs e)
		{
			// Changing the index raises SelectionChanged, which runs OnLoglevelChanged if
			// Initialize has subscribed it.
			LogLevelComboBox.SelectedIndex = 0;

			_Application outlookApp = null;

			try
			{
				outlookApp = new Microsoft.Office.Interop.Outlook.Application();

				// If the cast gives null, the next line throws and the catch shows the failure
				// dialog.
				var mailItem = outlookApp.CreateItem(OlItemType.olMailItem) as _MailItem;
				mailItem.Subject = "eQall Troubleshooting Information";
				mailItem.To = "support@vendor.example";
				var mailBody = new StringBuilder();
				mailBody.AppendLine("Hello\n");
				mailBody.AppendLine("Please find the attached logs you have requested.\n");

				string osVersion = string.Format("OS version: {0}", Environment.OSVersion);

				// The key for the first processor may be absent; the null-conditional calls then
				// give the "no data" text.
				RegistryKey rk = Registry.LocalMachine.OpenSubKey("HARDWARE\\" + "DESCRIPTION\\" + "System\\" + "CentralProcessor\\" + "0");
				var cpuName = string.Format("CPU: {0}", rk?.GetValue("ProcessorNameString") ?? "no data");
				rk?.Dispose();

				mailBody.AppendLine("============== System Information ==============\n");
				mailBody.AppendLine($"eQall v{Assembly.GetEntryAssembly().GetName().Version}");
				mailBody.AppendLine(osVersion);
				mailBody.AppendLine(cpuName);
				mailBody.AppendLine("================================================\n");

				mailBody.AppendLine("\n\nRegards");
				mailItem.Body = mailBody.ToString();

				var attachmentPath = Path.Combine(ServiceManager.Instance.ApplicationDataPath, "eQall.log");
				// Attaches a copy of the log; if the file cannot be read, the exception lands in
				// the catch.
				mailItem.Attachments.Add(attachmentPath, OlAttachmentType.olByValue, Type.Missing, Type.Missing);
				// Shows the draft for the user to send; nothing is sent automatically.
				mailItem.Display(Type.Missing);
			}
			catch (System.Exception)
			{
				((MainWindow)System.Windows.Application.Current.MainWindow)?.ShowDialogBox("Send logs", "Failed to open Microsoft Office Outlook to send logs.\n", System.Windows.MessageBoxImage.Asterisk);
			}
			finally
			{
				outlookApp = null;
			}
		}

		void OnViewLogs(object sender, RoutedEventArgs e)
		{
			LogLevelComboBox.SelectedIndex = 0;

			var logFile = Path.Combine(ServiceManager.Instance.ApplicationDataPath, "eQall.log");
			// Opens the same log file that OnSendLogs attaches.
			Process.Start(new ProcessStartInfo("notepad.exe", logFile));
		}
	}
}
