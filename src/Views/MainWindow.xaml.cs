/*
 * Main window code-behind that collects credentials and options from one shared flyout and runs
 * the chosen bulk operation against the devices selected in the view model's list. OpenFlyout maps
 * a button or menu tag to currentOperation, and UpdateFlyout shows the matching option panels.
 * SubmitBulkOperation_Click then calls one Send method, which hands each device to an Update call,
 * waits for all of them and lists failed hostnames in a message box. Software and firmware updates
 * keep polling the devices that accepted the package on a background task and log each one out
 * when it finishes. The window also runs IP range discovery, exports the selected devices to CSV,
 * keeps the password box and its plain-text copy in step, and stores field values in application
 * settings when the flyout or window closes.
 */
using MahApps.Metro.Controls;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using BraviLin.Models;
using BraviLin.Utils;
using BraviLin.ViewModels;

namespace BraviLin.Views
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : MetroWindow
	{
		/// <summary>
		/// Set by OpenFlyout before the flyout opens. UpdateFlyout, SubmitBulkOperation_Click and
		/// SendFirmwareUpdate all branch on it, so it must be set before any of them runs.
		/// </summary>
		private MainViewModel.BulkOperation currentOperation;
		/// <summary>
		/// Shared by the two password handlers so that a change copied from one box into the other
		/// is not copied back.
		/// </summary>
		private bool PasswordUpdateLock = false;
		private static readonly log4net.ILog Log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Fills the credential, lighting limit and scan range fields from saved application
		/// settings; OnFlyoutClose and MainView_Closing write them back.
		/// </summary>
		public MainWindow()
		{
			InitializeComponent();
			authPassword.Password = Properties.Settings.Default.authPassword;
			authUsername.Text = Properties.Settings.Default.authUsername;
			lightingNominalLimit.Text = Properties.Settings.Default.lightingNominalLimit.ToString();
			lightingMaxLimit.Text = Properties.Settings.Default.lightingMaxLimit.ToString();
			rangeScanInput.Text = Properties.Settings.Default.tcpScanRange;
		}

		/// <summary>
		/// Reads the package once, starts Update.SoftwareUpdate for every selected device in the
		/// filtered list at the same time, and waits for all of them. Each result pairs a success
		/// flag with the HttpClient for that device's session, and the polling task reuses that
		/// client for progress checks and logout.
		/// </summary>
		private async Task SendSoftwareUpdate()
		{
			var username = this.authUsername.Text;
			var password = this.authPassword.Password;
			var uploadFilePath = (DataContext as MainViewModel).UploadFilename;

			byte[] fileBytes;
			try
			{
				// A missing or unreadable package stops the method before any device is contacted.
				fileBytes = File.ReadAllBytes(uploadFilePath);
			}
			catch (Exception exception)
			{
				MessageBox.Show("Error opening the selected update package: " + uploadFilePath + ": " + exception.Message);
				return;
			}
			// Keeps the text after the last backslash. With no backslash, LastIndexOf gives -1, so
			// the whole path is used; for C:\pkgs\app.bin the name sent is app.bin.
			var filename = uploadFilePath.Substring(uploadFilePath.LastIndexOf('\\') + 1);

			var vm = DataContext as MainViewModel;
			var devices = vm.GetFilteredDevices().Where(d => d.Selected).ToList();

			var taskList = new List<Task<(bool, HttpClient)>>();
			foreach (var device in devices)
			{
				// Tasks are added in device order, so taskList[i] belongs to devices[i] in the
				// loop below.
				taskList.Add(Update.SoftwareUpdate(device, username, password, fileBytes, filename));
			}

			await Task.WhenAll(taskList.ToArray());

			var failedDevices = new List<Device>();

			var updatingDevices = new List<(Device, HttpClient)>();
			for (int i = 0; i < devices.Count; ++i)
			{
				if (!taskList[i].Result.Item1)
				{
					failedDevices.Add(devices[i]);
				}
				else
				{
					updatingDevices.Add((devices[i], taskList[i].Result.Item2));
				}
			}

			// With no devices selected the task list is empty, nothing fails, and the success
			// message is still shown.
			if (failedDevices.Count != 0)
			{
				var sb = new StringBuilder();
				foreach (var device in failedDevices)
				{
					sb.Append(device.Hostname).Append(", ");
				}

				// Each hostname is followed by ", ", so the last two characters are cut: "a, b, "
				// becomes "a, b".
				MessageBox.Show("The following devices failed to receive the update:\n" + sb.ToString().Substring(0, sb.ToString().Length - 2));
			}
			else
			{
				MessageBox.Show("Update sent successfully.");
				// The progress column is shown only when every device accepted the package. First
				// throws if no column header equals this text exactly.
				deviceDataGrid.Columns.Where(c => c.Header.Equals("SW Progress")).First().Visibility = Visibility.Visible;
			}

			// The polling task is not awaited, so this method returns and the loading indicator
			// clears while polling continues on the thread pool.
			Task updatesPolling = Task.Run(async () =>
				{
					while (updatingDevices.Count() != 0)
					{
						var finishedUpdates = new List<(Device, HttpClient)> { };
						// Devices are polled one at a time with a 5 second pause after each, so
						// one pass over 4 devices takes at least 20 seconds.
						foreach (var (device, httpClient) in updatingDevices)
						{
							await device.PollSoftwareUpdate(httpClient);
							if (!device.IsSoftwareUpdateActive)
							{
								finishedUpdates.Add((device, httpClient));
								Trace.WriteLine(device.MacAddress + " is finished updating (software)");
							}
							await Task.Delay(5000);
						}

						// Finished pairs are removed only after the foreach ends, because removing
						// items from a list while enumerating it throws.
						foreach (var (device, httpClient) in finishedUpdates)
						{
							updatingDevices.Remove((device, httpClient));

							try
							{
								// Logout reuses the session client. A failure here is only traced
								// and does not stop polling of the remaining devices.
								await httpClient.PostAsync(device.Url + "/logout", null);
							}
							catch (Exception exception)
							{
								Trace.WriteLine("Logout error: " + (exception.InnerException ?? exception).Message);
							}
						}
					}
					Trace.WriteLine("Software polling finished.");
				});
		}

		/// <summary>
		/// Follows the same flow as SendSoftwareUpdate, but builds a FirmwareComponent from the ETX
		/// or PCX options chosen by currentOperation and polls through PollFirmwareUpdate.
		/// </summary>
		private async Task SendFirmwareUpdate()
		{
			var vm = DataContext as MainViewModel;
			var devices = vm.GetFilteredDevices().Where(d => d.Selected).ToList();
			var username = this.authUsername.Text;
			var password = this.authPassword.Password;
			var uploadFilePath = (DataContext as MainViewModel).UploadFilename;
			// If currentOperation is neither firmware flavour, these defaults stay false and
			// empty.
			var mgt = false;
			var tx = new int[] { };
			var mcs = new int[] { };
			if (this.currentOperation == MainViewModel.BulkOperation.FirmwareETX)
			{
				mgt = firmwareEtxMgt.IsChecked == true;
				// ETX sends either all of channels 1, 3, 5 and 7 or none of them, and never an MCS
				// value.
				tx = (firmwareEtxTx.IsChecked == true) ? new int[] { 1, 3, 5, 7 } : new int[] { };
				mcs = new int[] { };
			}
			else if (this.currentOperation == MainViewModel.BulkOperation.FirmwarePCX)
			{
				mgt = firmwarePcxMgt.IsChecked == true;
				try
				{
					// PCX channels are free text split on spaces and commas, so "1 3,5" gives [1,
					// 3, 5]. A non-number, or an empty MCS box, throws and nothing is sent.
					tx = firmwarePcxTx.Text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(n => int.Parse(n.Trim())).ToArray();
					mcs = new int[] { int.Parse(firmwarePcxMcs.Text) };
				}
				catch (Exception exception)
				{
					MessageBox.Show("Invalid values for firmware update: " + exception.Message);
					return;
				}
			}

			var fwUpdate = new Update.FirmwareComponent(mgt, tx, mcs);

			byte[] fileBytes;
			try
			{
				fileBytes = File.ReadAllBytes(uploadFilePath);
			}
			catch (Exception exception)
			{
				MessageBox.Show("Error opening the selected update package: " + uploadFilePath + ": " + exception.Message);
				return;
			}
			var filename = uploadFilePath.Substring(uploadFilePath.LastIndexOf('\\') + 1);

			var taskList = new List<Task<(bool, HttpClient client)>>();
			foreach (var device in devices)
			{
				// Every device receives the same bytes, file name and component settings.
				taskList.Add(Update.FirmwareUpdate(device, username, password, fileBytes, filename, fwUpdate));
				Trace.WriteLine("Firmware update happended: " + device.MacAddress);
			}

			await Task.WhenAll(taskList.ToArray());

			var failedDevices = new List<Device>();

			var updatingDevices = new List<(Device, HttpClient)>();
			for (int i = 0; i < devices.Count; ++i)
			{
				if (!taskList[i].Result.Item1)
				{
					failedDevices.Add(devices[i]);
				}
				else
				{
					updatingDevices.Add((devices[i], taskList[i].Result.Item2));
				}
			}

			if (failedDevices.Count != 0)
			{
				var sb = new StringBuilder();
				foreach (var device in failedDevices)
				{
					sb.Append(device.Hostname).Append(", ");
				}

				MessageBox.Show("The following devices failed to recieve the update:\n" + sb.ToString().Substring(0, sb.ToString().Length - 2));
			}
			else
			{
				MessageBox.Show("Update sent successfully.");
				// As with software, the FW Progress column appears only when no device failed.
				deviceDataGrid.Columns.Where(c => c.Header.Equals("FW Progress")).First().Visibility = Visibility.Visible;
			}

			// Unlike the software loop, this one traces nothing once all devices have finished.
			Task updatesPolling = Task.Run(async () =>
				{
					while (updatingDevices.Count() != 0)
					{
						var finishedUpdates = new List<(Device, HttpClient)> { };
						foreach (var (device, httpClient) in updatingDevices)
						{
							await device.PollFirmwareUpdate(httpClient);
							if (!device.IsFirmwareUpdateActive)
							{
								finishedUpdates.Add((device, httpClient));
								Trace.WriteLine(device.MacAddress + " is finished updating (firmware)");
							}
							await Task.Delay(5000);
						}

						foreach (var (device, httpClient) in finishedUpdates)
						{
							updatingDevices.Remove((device, httpClient));

							try
							{
								await httpClient.PostAsync(device.Url + "/logout", null);
							}
							catch (Exception exception)
							{
								Trace.WriteLine("Logout error: " + (exception.InnerException ?? exception).Message);
							}
						}
					}
				});
		}

		/// <summary>
		/// Sends the two limits to every selected device at the same time and lists the hostnames
		/// of devices whose Update.LightingUpdate returned false. No session is kept and nothing is
		/// polled afterwards.
		/// </summary>
		private async Task SendLightingUpdate()
		{
			var vm = DataContext as MainViewModel;
			var devices = vm.GetFilteredDevices().Where(d => d.Selected).ToList();
			var username = this.authUsername.Text;
			var password = this.authPassword.Password;
			int nominalLimit;
			int maxLimit;
			// Both limits must parse as integers; one bad value cancels the whole send.
			try
			{
				nominalLimit = int.Parse(lightingNominalLimit.Text);
				maxLimit = int.Parse(lightingMaxLimit.Text);
			}
			catch (Exception exception)
			{
				MessageBox.Show("Invalid limit value: " + exception.Message);
				return;
			}
			var taskList = new List<Task<bool>>();
			foreach (var device in devices)
			{
				taskList.Add(Update.LightingUpdate(device, username, password, nominalLimit, maxLimit));
			}

			await Task.WhenAll(taskList.ToArray());

			var failedDevices = new List<Device>();

			for (int i = 0; i < devices.Count; ++i)
			{
				if (!taskList[i].Result)
				{
					failedDevices.Add(devices[i]);
				}
			}

			if (failedDevices.Count != 0)
			{
				var sb = new StringBuilder();
				foreach (var device in failedDevices)
				{
					sb.Append(device.Hostname).Append(", ");
				}

				MessageBox.Show("The following devices failed to update:\n" + sb.ToString().Substring(0, sb.ToString().Length - 2));
			}
			else
			{
				MessageBox.Show("Update sent successful.");
			}
		}

		/// <summary>
		/// Copies the credentials into settings without saving them, closes the flyout, and then
		/// lets the view model run the query itself, so this case awaits nothing.
		/// </summary>
		private void SendQueryFirmware()
		{
			Properties.Settings.Default.authPassword = this.authPassword.Password;
			Properties.Settings.Default.authUsername = this.authUsername.Text;
			authPromptFlyout.IsOpen = false;

			(this.DataContext as MainViewModel).QueryFirmwareInfo();
		}

		/// <summary>
		/// Parses the channel list, chooses a slider level or an on/off value according to the mix
		/// of selected devices, and sends it to each selected device.
		/// </summary>
		private async Task SendOutputUpdate()
		{
			var vm = DataContext as MainViewModel;
			var devices = vm.GetFilteredDevices().Where(d => d.Selected).ToList();
			var username = this.authUsername.Text;
			var password = this.authPassword.Password;
			int[] channels;
			// A blank box sends an empty channel array.
			if (outputControlChannels.Text.Trim().Equals(string.Empty))
			{
				channels = new int[] { };
			}
			else
			{
				var str = outputControlChannels.Text.Trim();
				// A trailing comma is dropped before splitting, so "1, 2,3," gives [1, 2, 3].
				if (str.EndsWith(","))
				{
					str = str.Substring(0, str.Length - 1);
				}

				try
				{
					channels = str.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s.Trim())).ToArray();
				}
				catch
				{
					MessageBox.Show("Please enter valid channel numbers");
					return;
				}
			}
			// The slider level (0–100) is sent only when no selected device is non-lighting, as the
			// flyout shows the slider; otherwise the toggle is sent as 1 or 0.
			var value = !devices.Any(d => !d.IsLighting) ? Convert.ToInt32(outputControlSlider.Value) : (outputControlToggle.IsChecked == true ? 1 : 0);

			var taskList = new List<Task<bool>>();
			// The last OutputUpdate argument is true whenever any selected device is lighting, for
			// every selected device.
			if (devices.Any(d => d.IsLighting))
			{
				foreach (var device in devices)
				{
					taskList.Add(Update.OutputUpdate(device, username, password, channels, value, true));
				}
			}
			else
			{
				foreach (var device in devices)
				{
					taskList.Add(Update.OutputUpdate(device, username, password, channels, value, false));
				}
			}

			await Task.WhenAll(taskList.ToArray());

			var failedDevices = new List<Device>();

			for (int i = 0; i < devices.Count; ++i)
			{
				if (!taskList[i].Result)
				{
					failedDevices.Add(devices[i]);
				}
			}

			if (failedDevices.Count != 0)
			{
				var sb = new StringBuilder();
				foreach (var device in failedDevices)
				{
					sb.Append(device.Hostname).Append(", ");
				}

				MessageBox.Show("The following devices failed to update:\n" + sb.ToString().Substring(0, sb.ToString().Length - 2));
			}
			else
			{
				MessageBox.Show("Update sent successful.");
			}
		}

		/// <summary>
		/// Acts only on the first selected device in the filtered list; First throws if none is
		/// selected. The isStatic checkbox chooses between static addressing from the four text
		/// boxes and a switch to DHCP.
		/// </summary>
		private async Task SendNetworkUpdate()
		{
			var vm = DataContext as MainViewModel;
			var device = vm.GetFilteredDevices().Where(d => d.Selected).First();
			var username = this.authUsername.Text;
			var password = this.authPassword.Password;

			if (isStatic.IsChecked.Value) {
				var newIp = networkStaticIp.Text;
				var subnetMask = networkSubnetMask.Text;
				var gateway = networkGateway.Text;
				var dns1 = networkDns.Text;

				var res = await Update.NetworkUpdateStatic(device, username, password, newIp, subnetMask, gateway, dns1);

				if (res)
				{
					MessageBox.Show("Device " + device.MacAddress + "'s IP has been set to " + newIp);
				}
				else
				{
					MessageBox.Show("Device " + device.MacAddress + " failed to update to a static IP");
				}
			}
			else
			{
				// Item2 of the result is shown to the user as the device's new IP.
				var dhcpResult = await Update.NetworkUpdateDHCP(device, username, password, "");
				if (!dhcpResult.Item1)
				{
					MessageBox.Show("Failed to set device " + device.MacAddress + " to DHCP.");
				}
				else
				{
					MessageBox.Show("Device " + device.MacAddress + " has been set to DHCP. It's new IP is: " + dhcpResult.Item2);
				}
			}
		}

		/// <summary>
		/// Renames one channel on the first selected device. The label is trimmed, and the channel
		/// ID must parse as an integer before anything is sent.
		/// </summary>
		private async Task SendLabelUpdate()
		{
			var vm = DataContext as MainViewModel;
			var device = vm.GetFilteredDevices().Where(d => d.Selected).First();
			var username = this.authUsername.Text;
			var password = this.authPassword.Password;
			var label = labelName.Text.Trim();
			int channelId;
			try
			{
				channelId = int.Parse(labelChannelId.Text);
			}
			catch (Exception)
			{
				MessageBox.Show("The chosen channel ID '" + labelChannelId.Text + "' is not a valid number");
				return;
			}

			var res = await Update.LabelUpdate(device, username, password, channelId, label);
			if (!res)
			{
				MessageBox.Show($"Device '{device.MacAddress}' failed to set channel {channelId}'s label to '{label}'.");
			}
			else
			{
				MessageBox.Show($"Device '{device.MacAddress}' has successfully set channel {channelId} to '{label}'");
			}
		}

		/// <summary>
		/// Sets the trimmed hostname on the first selected device only and reports the outcome by
		/// MAC address.
		/// </summary>
		private async Task SendHostnameUpdate()
		{
			var vm = DataContext as MainViewModel;
			var device = vm.GetFilteredDevices().Where(d => d.Selected).First();
			var username = this.authUsername.Text;
			var password = this.authPassword.Password;
			var hostname = hostnameName.Text.Trim();

			var res = await Update.HostnameUpdate(device, username, password, hostname);
			if (!res)
			{
				MessageBox.Show("Failed to set hostname of " + device.MacAddress + " to '" + hostname + "'");
			}
			else
			{
				MessageBox.Show("Successfully to set hostname of " + device.MacAddress + " to '" + hostname + "'");
			}
		}

		/// <summary>
		/// Hides every option panel, then shows the ones for currentOperation. The credential panel
		/// stays visible for every operation, and for QueryFirmwareVersion it is the only panel
		/// shown.
		/// </summary>
		private void UpdateFlyout()
		{
			var vm = DataContext as MainViewModel;

			firmwareEtxControls.Visibility = Visibility.Collapsed;
			firmwarePcxControls.Visibility = Visibility.Collapsed;
			lightingControls.Visibility = Visibility.Collapsed;
			uploadControls.Visibility = Visibility.Collapsed;
			outputControls.Visibility = Visibility.Collapsed;
			outputControlsSliderPanel.Visibility = Visibility.Collapsed;
			outputControlsTogglePanel.Visibility = Visibility.Collapsed;
			networkControls.Visibility = Visibility.Collapsed;
			hostnameControls.Visibility = Visibility.Collapsed;
			labelControls.Visibility = Visibility.Collapsed;

			rangeScanControls.Visibility = Visibility.Collapsed;

			authControls.Visibility = Visibility.Visible;

			switch (currentOperation)
			{
				case MainViewModel.BulkOperation.Software:
					uploadControls.Visibility = Visibility.Visible;
					break;
				case MainViewModel.BulkOperation.Lighting:
					lightingControls.Visibility = Visibility.Visible;
					break;
				case MainViewModel.BulkOperation.FirmwarePCX:
					uploadControls.Visibility = Visibility.Visible;
					firmwarePcxControls.Visibility = Visibility.Visible;
					break;
				case MainViewModel.BulkOperation.FirmwareETX:
					uploadControls.Visibility = Visibility.Visible;
					firmwareEtxControls.Visibility = Visibility.Visible;
					break;
				case MainViewModel.BulkOperation.RangeScan:
					rangeScanControls.Visibility = Visibility.Visible;
					break;
				case MainViewModel.BulkOperation.OutputControl:
					outputControls.Visibility = Visibility.Visible;
					// Shows the toggle when any selected device is non-lighting and the slider
					// otherwise. SendOutputUpdate uses the same test to decide which control's
					// value to send, so the two must change together.
					if (vm.GetFilteredDevices().Any(d => d.Selected && !d.IsLighting))
					{
						outputControlsTogglePanel.Visibility = Visibility.Visible;
					}
					else
					{
						outputControlsSliderPanel.Visibility = Visibility.Visible;
					}
					break;
				case MainViewModel.BulkOperation.Network:
					networkControls.Visibility = Visibility.Visible;
					break;
				case MainViewModel.BulkOperation.Hostname:
					hostnameControls.Visibility = Visibility.Visible;
					break;
				case MainViewModel.BulkOperation.Label:
					labelControls.Visibility = Visibility.Visible;
					break;
				case MainViewModel.BulkOperation.QueryFirmwareVersion:
					// No options
					break;
			}
		}

		/// <summary>
		/// Parses the scan box as a last-octet range, a CIDR block or a single address, clears the
		/// device list, pings every address in range, and then queries each responder over HTTP. It
		/// is async void, so SubmitBulkOperation_Click cannot await it, and progress is shown
		/// through Discovering instead of LoadingVisible.
		/// </summary>
		public async void SendRangeScan()
		{
			var mvm = (MainViewModel)DataContext;

			Regex range_pattern = new Regex(@"(\d+\.\d+\.\d+)\.(\d+)-(\d+)");
			Regex cidr_pattern = new Regex(@"(\d+\.\d+\.\d+\.\d+)\/(\d+)");
			Regex single_ip_pattern = new Regex(@"\d+\.\d+\.\d+\.\d+");

			var range_input = rangeScanInput.Text.Trim();

			IPAddress start_ip, end_ip;
			// The range pattern is tried first, then CIDR, then a single address, so input that
			// matches an earlier form never reaches a later one.
			var match = range_pattern.Match(range_input);
			try
			{
				if (match.Success)
				{
					start_ip = IPAddress.Parse($"{match.Groups[1]}.{match.Groups[2]}");
					end_ip = IPAddress.Parse($"{match.Groups[1]}.{match.Groups[3]}");
				}
				else if ((match = cidr_pattern.Match(range_input)).Success)
				{
					// Masks below /24 are refused, which caps a CIDR scan at 254 usable addresses.
					if (int.Parse(match.Groups[2].Value) < 24)
					{
						MessageBox.Show("CIDR mask must be /24 or greater.");
						return;
					}
					var network = IPNetwork.Parse(match.Groups[0].Value);
					start_ip = network.FirstUsable;
					end_ip = network.LastUsable;
				}
				else if ((match = single_ip_pattern.Match(range_input)).Success)
				{
					start_ip = end_ip = IPAddress.Parse(match.Value);
				}
				else
				{
					MessageBox.Show("IP range format not recognized.");
					return;
				}
			}
			catch (Exception)
			{
				// An octet above 255 or a mask above 32 matches the patterns but does not parse.
				MessageBox.Show("IP range format not recognized.");
				return;
			}

			// The list is emptied before the scan starts, so earlier discoveries are dropped even
			// if the scan finds nothing.
			mvm.Devices.Clear();
			mvm.Discovering = true;

			Log.InfoFormat("Starting IP range scan on {0}", range_input);

			// This part is just ping discovery across the specified IP range
			var deviceTasks = await Task.WhenAll(Discoverer.IPRangeDiscovery(start_ip, end_ip));
			// Entries are null for addresses that did not answer the ping.
			var validDevices = deviceTasks.Where(d => d != null);

			Log.InfoFormat("Ping response from {0} devices", validDevices.Count());
			
			// Query the responding devices over HTTP for further information
			var toDiscover = await Task.WhenAll(validDevices.Select(dev => Task.Factory.StartNew(async () =>
			{
				var res = await mvm.olimexDiscoverer.HTTPDiscoverDevice(dev);
				
				// Try check for an Xpico device if no MAC address was found
				if (res != null && res.MacAddress == null)
				{
					res = await mvm.xpicoDiscoverer.HTTPDiscoverDevice(dev);
				}

				// If the first discoverer returns null, the second is not tried. In every case, a
				// result without a MAC address becomes null.
				if (res?.MacAddress == null)
				{
					return null;
				}

				return res;
			}, TaskCreationOptions.LongRunning).Unwrap()));

			// The results are only counted here, for the log.
			Log.InfoFormat("Discovered {0} devices", toDiscover.Where(d => d != null).Count());
			
			mvm.Discovering = false;
		}

		/// <summary>
		/// Stores the same fields as OnFlyoutClose when the window closes, and saves them.
		/// </summary>
		private void MainView_Closing(object sender, CancelEventArgs e)
		{
			Properties.Settings.Default.authPassword = authPassword.Password;
			Properties.Settings.Default.authUsername = authUsername.Text;
			Properties.Settings.Default.uploadFilename = (DataContext as MainViewModel).UploadFilename;
			// A limit that does not parse leaves the stored value unchanged, so typing abc keeps
			// the previous limit.
			if (int.TryParse(lightingNominalLimit.Text, out var nominalLimit))
				Properties.Settings.Default.lightingNominalLimit = nominalLimit;
			if (int.TryParse(lightingMaxLimit.Text, out var maxLimit))
				Properties.Settings.Default.lightingMaxLimit = maxLimit;
			Properties.Settings.Default.tcpScanRange = rangeScanInput.Text;
			Properties.Settings.Default.Save();

			Log.Info("Closing App");
		}

		/// <summary>
		/// Shows the loading indicator around the awaited send for currentOperation. The two
		/// firmware flavours share SendFirmwareUpdate, which reads currentOperation again to choose
		/// its options.
		/// </summary>
		private async void SubmitBulkOperation_Click(object sender, RoutedEventArgs e)
		{
			var mvm = (MainViewModel)DataContext;
			mvm.LoadingVisible = true;

			switch (currentOperation)
			{
				case MainViewModel.BulkOperation.Software:
					await SendSoftwareUpdate();
					break;
				case MainViewModel.BulkOperation.Lighting:
					await SendLightingUpdate();
					break;
				case MainViewModel.BulkOperation.FirmwareETX:
					await SendFirmwareUpdate();
					break;
				case MainViewModel.BulkOperation.FirmwarePCX:
					await SendFirmwareUpdate();
					break;
				case MainViewModel.BulkOperation.QueryFirmwareVersion:
					SendQueryFirmware();
					break;
				case MainViewModel.BulkOperation.RangeScan:
					// Range scan clears the indicator at once and runs without being awaited; scan
					// progress is shown through Discovering.
					mvm.LoadingVisible = false;
					SendRangeScan();
					break;
				case MainViewModel.BulkOperation.OutputControl:
					await SendOutputUpdate();
					break;
				case MainViewModel.BulkOperation.Network:
					await SendNetworkUpdate();
					break;
				case MainViewModel.BulkOperation.Label:
					await SendLabelUpdate();
					break;
				case MainViewModel.BulkOperation.Hostname:
					await SendHostnameUpdate();
					break;
			}

			mvm.LoadingVisible = false;
		}

		/// <summary>
		/// Each read of this property builds a new RelayCommand that runs OnFlyoutClose.
		/// </summary>
		public RelayCommand FlyoutCloseCmd => new RelayCommand(OnFlyoutClose);

		/// <summary>
		/// Writes the selected devices from the filtered list to a CSV file the user chooses, one
		/// row per device after a fixed header. The App Version column is filled from Tag.
		/// Cancelling the dialog writes nothing.
		/// </summary>
		private void Export_Button_Click(object sender, RoutedEventArgs e)
		{
			SaveFileDialog saveFileDialog = new SaveFileDialog();
			saveFileDialog.Filter = "CSV file (*.csv)|*.csv";
			// The default file name is device_export_ followed by the local time as
			// yyyyMMdd-HHmmss; the quoted hyphen is a literal.
			saveFileDialog.FileName = "device_export_" + DateTime.Now.ToString("yyyyMMdd'-'HHmmss");
			saveFileDialog.DefaultExt = "csv";
			saveFileDialog.Title = "Save device CSV export as...";

			if (saveFileDialog.ShowDialog() == true)
			{
				var sb = new StringBuilder("Hostname,Serial,IP Address,MAC Address,App Version,Firmware Version,Type,Uptime\n");

				foreach (var d in (DataContext as MainViewModel).GetFilteredDevices().Where(d => d.Selected))
				{
					sb.Append(d.Hostname).Append(",")
						.Append(d.SerialNumber).Append(",")
						.Append(d.IP).Append(",")
						.Append(d.MacAddress).Append(",")
						.Append(d.Tag).Append(",")
						.Append(d.FirmwareVersion).Append(",")
						.Append(d.DeviceType).Append(",")
						.Append(d.Uptime)
						.AppendLine();
				}

				File.WriteAllText(saveFileDialog.FileName, sb.ToString());
			}
		}

		/// <summary>
		/// Maps the sender's Tag to currentOperation and its Content or Header to the displayed
		/// operation name, then rebuilds and opens the flyout. A sender that is not a Button is
		/// cast to MenuItem, and an unknown tag throws NotImplementedException.
		/// </summary>
		private void OpenFlyout(object sender, RoutedEventArgs e)
		{
			var vm = (MainViewModel)DataContext;
			string tag;
			if (sender is Button)
			{
				vm.CurrentBulkOperationName = ((Button)sender).Content.ToString();
				tag = ((Button)sender).Tag.ToString();
			}
			else
			{
				vm.CurrentBulkOperationName = ((MenuItem)sender).Header.ToString();
				tag = ((MenuItem)sender).Tag.ToString();
			}

			switch (tag)
			{
				case "software":
					currentOperation = MainViewModel.BulkOperation.Software;
					break;
				case "firmware":
					// The firmware flavour is chosen from the first selected device only. If its
					// type matches neither check, the flyout does not open.
					var device = vm.Devices.Where(d => d.Selected).First();
					// The device is taken from the full Devices list, not the filtered one. ETX8
					// may appear anywhere in the type string, while MGT500E must match exactly.
					if (device.DeviceType.Contains("ETX8"))
					{
						currentOperation = MainViewModel.BulkOperation.FirmwareETX;
					}
					else if (device.DeviceType.Equals("MGT500E"))
					{
						currentOperation = MainViewModel.BulkOperation.FirmwarePCX;
					}
					else
					{
						MessageBox.Show("Firmware update is not available for " + device.DeviceType + ".");
						return;
					}
					break;
				case "lighting":
					currentOperation = MainViewModel.BulkOperation.Lighting;
					break;
				case "queryFirmwareVersion":
					currentOperation = MainViewModel.BulkOperation.QueryFirmwareVersion;
					break;
				case "rangeScan":
					currentOperation = MainViewModel.BulkOperation.RangeScan;
					break;
				case "outputControls":
					currentOperation = MainViewModel.BulkOperation.OutputControl;
					break;
				case "network":
					currentOperation = MainViewModel.BulkOperation.Network;
					break;
				case "label":
					currentOperation = MainViewModel.BulkOperation.Label;
					break;
				case "hostname":
					currentOperation = MainViewModel.BulkOperation.Hostname;
					break;
				default:
					throw new NotImplementedException($"Operation '{tag}' is not implemented.");
			}

			UpdateFlyout();
			authPromptFlyout.IsOpen = true;
		}

		/// <summary>
		/// Writes the credentials, the upload path, the limits that parse and the scan range to
		/// settings and saves them, so values typed in the flyout survive a restart.
		/// </summary>
		private void OnFlyoutClose()
		{
			Properties.Settings.Default.authPassword = this.authPassword.Password;
			Properties.Settings.Default.authUsername = this.authUsername.Text;
			Properties.Settings.Default.uploadFilename = (DataContext as MainViewModel).UploadFilename;
			if (int.TryParse(this.lightingNominalLimit.Text, out var nominalLimit))
				Properties.Settings.Default.lightingNominalLimit = nominalLimit;
			if (int.TryParse(this.lightingMaxLimit.Text, out var maxLimit))
				Properties.Settings.Default.lightingMaxLimit = maxLimit;
			Properties.Settings.Default.tcpScanRange = rangeScanInput.Text;
			Properties.Settings.Default.Save();
		}

		/// <summary>
		/// Only a confirmed dialog changes UploadFilename; cancelling keeps the previous path.
		/// </summary>
		private void SelectUploadFile_Click(object sender, RoutedEventArgs e)
		{
			OpenFileDialog openFileDialog = new OpenFileDialog();
			if (openFileDialog.ShowDialog() == true)
			{
				(DataContext as MainViewModel).UploadFilename = openFileDialog.FileName;
			}
		}

		/// <summary>
		/// Clears Selected on every device, including devices hidden by the filter, and then
		/// updates which operation panels are shown.
		/// </summary>
		private void OnUnselectAll(object sender, RoutedEventArgs e)
		{
			var d = (MainViewModel)DataContext;
			foreach (var device in d.Devices)
				device.Selected = false;
			// Selected raises no change notification, so the rows are rebuilt to show it.
			deviceDataGrid.Items.Refresh();
			UpdateAvailableOperations();
		}

		/// <summary>
		/// Each selection change in the grid re-evaluates which operation panels are shown.
		/// </summary>
		private void OnSelect(object sender, RoutedEventArgs e)
		{
			UpdateAvailableOperations();
		}

		private void OnUnselect(object sender, RoutedEventArgs e)
		{
			UpdateAvailableOperations();
		}

		/// <summary>
		/// Panels follow the full Devices list. With nothing selected only the prompt label shows;
		/// any selection shows the common operations, and the lighting-only operations need at
		/// least one selected lighting device.
		/// </summary>
		private void UpdateAvailableOperations()
		{
			var vm = (MainViewModel)DataContext;
			var someDevicesSelected = vm.Devices.Any(d => d.Selected);
			// The lighting-only buttons follow Device.IsLighting, unlike the firmware choice, which
			// uses Contains("ETX8").
			var anyLightingDevicesSelected = vm.Devices.Where(d => d.Selected).Any(d => d.IsLighting);

			selectDevicesLabel.Visibility = someDevicesSelected ? Visibility.Collapsed : Visibility.Visible;
			allDeviceOperations.Visibility = (someDevicesSelected) ? Visibility.Visible : Visibility.Collapsed;
			lightingOnlyOperations.Visibility = (anyLightingDevicesSelected) ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// The password box and the plain-text box hold the same value. Each handler copies its own
		/// box into the other, and the shared flag makes the copy's change event return at once.
		/// </summary>
		private void authPassword_PasswordChanged(object sender, RoutedEventArgs e)
		{
			if (PasswordUpdateLock)
			{
				return; // For some reason updating the text property here causes an infinite loop, so we have to "lock" it to prevent entering the function repeatedly
			}
			PasswordUpdateLock = true;
			var source = (sender as PasswordBox);
			this.authPasswordText.Text = source.Password;
			PasswordUpdateLock = false;
		}

		private void authPasswordText_TextChanged(object sender, TextChangedEventArgs e)
		{
			if (PasswordUpdateLock)
			{
				return; // For some reason updating the text property here causes an infinite loop, so we have to "lock" it to prevent entering the function repeatedly
			}
			PasswordUpdateLock = true;
			var source = (sender as TextBox);
			this.authPassword.Password = source.Text;
			PasswordUpdateLock = false;
		}

		/// <summary>
		/// Checking seePassword swaps the masked box for the plain-text copy, and unchecking swaps
		/// them back; the two keep the same value through the handlers above.
		/// </summary>
		private void seePassword_Checked(object sender, RoutedEventArgs e)
		{
			authPassword.Visibility = Visibility.Collapsed;
			authPasswordText.Visibility = Visibility.Visible;
		}

		private void seePassword_Unchecked(object sender, RoutedEventArgs e)
		{
			authPassword.Visibility = Visibility.Visible;
			authPasswordText.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Opens a non-modal FirmwareInfoDialog for the FirmwareInfo stored in the clicked
		/// TextBlock's Tag, placed 10 pixels right of and below the main window's top-left corner.
		/// If the Tag holds no FirmwareInfo, nothing opens.
		/// </summary>
		private void FirmwareInfo_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			var info = (e.Source as TextBlock).Tag as FirmwareInfo;
			Trace.WriteLine("Clicked");
			Trace.WriteLine($"Firmware info: {info}");
			Trace.WriteLine("e.Source = " + (sender as TextBlock).Text);

			if (info == null)
				return;

			var dialog = new FirmwareInfoDialog(info) {
				Top = Application.Current.MainWindow.Top + 10,
				Left = Application.Current.MainWindow.Left + 10
			};
			dialog.Show();
		}
	}
}
