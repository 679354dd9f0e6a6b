/*
 * Main window of a tray-less desktop tool that reads a Bluetooth LE heart rate sensor and
 * republishes each beat-per-minute value in several places: the window's text and title, a
 * polyline graph (mirrored into an optional GraphWindow), a static field of the local web server,
 * and a text input on a WebSocket server via a SetInputSettings request. Bluetooth flows from
 * ConnectBluetooth starting an advertisement watcher, through the device list selection that finds
 * the heart rate characteristic and subscribes to notifications, to
 * HeartRateCharacteristic_ValueChanged, which fans each value out and starts a one-second
 * staleness timer. The WebSocket side opens a socket, then ReceiveMessages answers the Hello
 * message with a salted, challenged hash and marks the connection live only when the Identified
 * message arrives. The two connected flags decide whether the connect buttons connect or
 * disconnect, and connection details are stored Base64-encoded in the user settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Clipboard = System.Windows.Clipboard;

namespace HRWS
{
		/// <summary>
		/// Interaction logic for MainWindow.xaml
		/// </summary>
		public partial class MainWindow : Window
		{
				// WebSockets and Bluetooth
				private ClientWebSocket? socket;
				/// <summary>
				/// Set by the device list selection handler and set back to null by
				/// DisconnectBluetooth, whose cleanup runs only while this is non-null.
				/// </summary>
				private BluetoothLEDevice? bluetoothLeDevice;
				/// <summary>
				/// The Heart Rate Measurement characteristic of the connected device;
				/// HeartRateTimer_Tick reads it and its Service to decide whether the device has
				/// gone away.
				/// </summary>
				private GattCharacteristic? heartRateCharacteristic;
				/// <summary>
				/// Result of the update check started in Window_Loaded; stays null until that check
				/// returns, and the changelog popup falls back to an error text while it is null or
				/// incomplete.
				/// </summary>
				private Klassen.UpdateInfo? updateInfo;
				/// <summary>
				/// Becomes true only on the Identified message (op 2), not when the socket opens,
				/// and is set false by every close or failure path; connectSocket_Click uses it to
				/// choose connect or disconnect.
				/// </summary>
				private bool isWebsocketConnected = false;
				/// <summary>
				/// True only once the heart rate characteristic was found and notifications were
				/// requested; connectBluetooth_Click uses it to choose connect or disconnect.
				/// </summary>
				private bool isBluetoothConnected = false;
				/// <summary>
				/// Bound to the device list; holds at most one entry per Bluetooth address and is
				/// only changed on the UI thread.
				/// </summary>
				private ObservableCollection<BluetoothLEAdvertisementReceivedEventArgs> btDevices = new();
				/// <summary>
				/// Started by ConnectBluetooth and stopped either when a sensor is connected or
				/// when the device popup is closed.
				/// </summary>
				private BluetoothLEAdvertisementWatcher btWatcher = new();
				// Settings
				private string inputNameText = string.Empty;
				// UX
				private bool isHamburgerMenuOpen = false;
				/// <summary>
				/// Stamped on every notification; HeartRateTimer_Tick measures silence against it.
				/// </summary>
				private DateTime lastHeartRateTime;
				private string appName = string.Empty;
				private string appVersion = string.Empty;
				/// <summary>
				/// Not started in the constructor; the first notification of a session starts it
				/// and DisconnectBluetooth stops it, so its IsEnabled state also marks whether a
				/// graph session is running.
				/// </summary>
				private DispatcherTimer heartRateTimer = new();
				/// <summary>
				/// Changed and read on the UI thread only.
				/// </summary>
				private List<Point> heartRatePoints = new();
				/// <summary>
				/// Length of the graph history; with pointInterval 8 a full graph spans x = 0 to 49
				/// * 8 = 392.
				/// </summary>
				private int maxPoints = 50;
				/// <summary>
				/// Horizontal distance in pixels between neighbouring graph points.
				/// </summary>
				private double pointInterval = 8;
				/// <summary>
				/// Last value drawn, handed to a GraphWindow opened later so it starts with the
				/// current reading; reset to 0 on disconnect.
				/// </summary>
				private int currentHeartRate = 0;
				/// <summary>
				/// Recomputed on every sample from the stored points and the new value, so the
				/// scale follows the visible history instead of an all-time peak.
				/// </summary>
				private double maxHeartRate = 100;
				/// <summary>
				/// Headroom added above the maximum: the graph's top is maxHeartRate + 60, so the
				/// highest point never touches the upper edge.
				/// </summary>
				private double yOffset = 60;
				/// <summary>
				/// Optional second graph window; a closed window reports IsLoaded false and is
				/// replaced by a new one on the next button click.
				/// </summary>
				private GraphWindow? graphWindow;
				// Windows
				[DllImport("user32.dll")]
				private static extern bool SetForegroundWindow(IntPtr hWnd);
				// Feedback
				private readonly Uri feedbackApiUri = new("https://feedback.example/feedback.php");
				/// <summary>
				/// Attached as the Authorization header of each feedback POST in SendFeedback, with
				/// the scheme name ApiKey.
				/// </summary>
				private readonly AuthenticationHeaderValue feedbackApiAuth = new AuthenticationHeaderValue("ApiKey", "YOUR_API_KEY");

				/// <summary>
				/// Order matters here: CheckSettingsUpgrade must run before LoadSettings so values
				/// migrated from an earlier settings version are the ones read into the text boxes.
				/// </summary>
				public MainWindow()
				{
						InitializeComponent();

						// Set name + version
						var assembly = System.Reflection.Assembly.GetEntryAssembly();
						// Falls back to an empty name when there is no entry assembly; the title
						// then shows only the bracketed status.
						appName = assembly?.GetName().Name ?? string.Empty;
						var assemblyVersion = assembly?.GetName().Version ?? new Version(1, 0, 0);
						appVersion = $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}";
						// The constructor already runs on the UI thread, so this Invoke executes
						// the assignment immediately.
						Dispatcher.Invoke(() => versionTextBlock.Text = appVersion);

						// Migrate, Load, Source
						CheckSettingsUpgrade();
						// Besides the connection fields, this may switch the window to manual
						// placement at the saved position.
						LoadSettings();

						// Bluetooth
						listBoxDevices.ItemsSource = btDevices;
						// Active scanning asks devices for scan responses, which can carry the
						// local name that OnAdvertisementReceived requires before listing a
						// device.
						btWatcher.ScanningMode = BluetoothLEScanningMode.Active;
						btWatcher.Received += OnAdvertisementReceived;

						// HeartRateTimer
						heartRateTimer.Interval = TimeSpan.FromSeconds(1);
						// Ticks of a DispatcherTimer run on the UI thread, so the tick handler can
						// touch controls directly.
						heartRateTimer.Tick += HeartRateTimer_Tick;
				}

				/// <summary>
				/// Runs after the window is shown; the title carries a checking notice only for the
				/// duration of the awaited update check.
				/// </summary>
				private async void Window_Loaded(object sender, RoutedEventArgs e)
				{
						// Check and notify user about updates
						Dispatcher.Invoke(() => Title = $"{appName} [Checking for updates...]");
						// Stored for the changelog popup; the check itself runs while the window
						// is already usable.
						updateInfo = await Klassen.UpdateService.CheckForUpdatesAsync(appVersion);
						Dispatcher.Invoke(() => Title = appName);

						// Check and notify user about app name modifying
						if (IsAppNameModified())
						{
								// IsAppNameModified compares the process name, so a renamed
								// executable shows this notice on every start.
								Controls.CustomMessageBox.Show(this, "It appears that you have renamed the application file. This is fine, but can lead to problems when loading the settings. The same applies if you move the application file to another location after settings have already been saved.", "Information");
						}

						// Start web server
						WebSource.WebServer.Start();
				}

				/// <summary>
				/// Saves only the position; LoadSettings restores it only when at least one
				/// coordinate is non-zero, so a window closed exactly at (0, 0) opens at its
				/// default location.
				/// </summary>
				private void Window_Closing(object? sender, CancelEventArgs e)
				{
						HRWS.Properties.Settings.Default.WindowPositionTop = Top;
						HRWS.Properties.Settings.Default.WindowPositionLeft = Left;
						HRWS.Properties.Settings.Default.Save();
				}

				//
				// WebSockets
				//
				private async Task ConnectToWebSocketAsync()
				{
						// Set mouse cursor
						Mouse.OverrideCursor = Cursors.Wait;

						// Bind and init?
						string obsServer = serverAddressTextBox.Text;
						// An empty port box falls back to port 4455; the address box has no
						// fallback because ConnectSocket refuses an empty address.
						string obsPort = string.IsNullOrEmpty(serverPortTextBox.Text) ? "4455" : serverPortTextBox.Text;
						string password = passwordBox.Password;
						// A fresh socket is created for every attempt; the previous one was
						// disposed by the close branch of ReceiveMessages.
						socket = new ClientWebSocket();

						// Connect
						try
						{
								// This opens only the transport; authentication follows inside
								// ReceiveMessages, and isWebsocketConnected stays false until the
								// server answers with Identified.
								await socket.ConnectAsync(new Uri($"ws://{obsServer}:{obsPort}"), CancellationToken.None);
								// Disable controls
								serverAddressTextBox.IsEnabled = false;
								passwordBox.IsEnabled = false;
								inputNameTextBox.IsEnabled = false;

								// Reset mouse Cursor
								Mouse.OverrideCursor = Cursors.Arrow;

								// Set InputName
								Dispatcher.Invoke(() =>
										{
												// Captured once per connection and used as the input
												// name of every later SetInputSettings request;
												// "Heart" is the default when the box is empty.
												inputNameText = string.IsNullOrEmpty(inputNameTextBox.Text) ? "Heart" : inputNameTextBox.Text;
										});

								// Await messages
								await ReceiveMessages(password);
						}
						catch
						{
								// Connection was set to success in receiver
								isWebsocketConnected = false;
								// Enable controls
								serverAddressTextBox.IsEnabled = true;
								passwordBox.IsEnabled = true;
								inputNameTextBox.IsEnabled = true;
								// Reset mouse Cursor
								Mouse.OverrideCursor = Cursors.Arrow;
								// Show popup
								Controls.CustomMessageBox.Show(this, "Could not connect to your OBS WebSocket Server! Please check the connection details you have entered." , "Information");
						}
				}

				/// <summary>
				/// Reads messages into a 4 KB buffer until the socket is no longer open and
				/// dispatches on the "op" field: Hello (0) triggers authentication, Identified (2)
				/// marks the session connected, and every other opcode is ignored.
				/// </summary>
				private async Task ReceiveMessages(string password)
				{
						byte[] buffer = new byte[4096];
						if (socket != null)
						{
								while (socket.State == WebSocketState.Open)
								{
										// Wait for message (blocking), handle session close, process message
										WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
										// Reached both when the server closes the session and when
										// DisconnectSocket started the close, since the server's
										// close reply arrives here too; all disconnect bookkeeping
										// for the WebSocket lives in this branch.
										if (result.MessageType == WebSocketMessageType.Close)
										{
												// Handle session close
												if (socket.State == WebSocketState.CloseReceived)
												{
														// Acknowledge close
														await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None);
												}
												// The server's close reason text is compared
												// exactly; any other reason closes silently without
												// a message.
												if (result.CloseStatusDescription == "Authentication failed.")
												{
														Controls.CustomMessageBox.Show(this, "Could not authenticate on your OBS WebSocket Server! Please check the password you have entered.", "Information");
												}
												// Close the WebSocket
												socket.Abort();
												// After Abort the state is no longer Open, so the
												// while loop ends once this branch finishes.
												socket.Dispose();
												// Connection was set to success in receiver
												isWebsocketConnected = false;
												// Change button
												SwitchSocketButton();
												// Enable controls
												Dispatcher.Invoke(() => serverAddressTextBox.IsEnabled = true);
												Dispatcher.Invoke(() => passwordBox.IsEnabled = true);
												Dispatcher.Invoke(() => inputNameTextBox.IsEnabled = true);
										}
										else
										{
												// Process only Text messages
												string messageData = Encoding.UTF8.GetString(buffer, 0, result.Count);
												// Text that is not valid JSON throws here, which
												// ends the loop and reaches the catch in
												// ConnectToWebSocketAsync.
												using (JsonDocument document = JsonDocument.Parse(messageData))
												{
														JsonElement root = document.RootElement;
														if (root.TryGetProperty("op", out JsonElement messageTypeElement))
														{
																// Expects op to be a JSON number; opcode 7, the
																// response to the SetInputSettings requests, falls
																// through the switch unhandled.
																int opcode = messageTypeElement.GetInt32();
																switch (opcode)
																{
																		// Hello
																		case 0:
																				// Obtain authentication data
																				JsonElement authenticationData = root.GetProperty("d").GetProperty("authentication");
																				// If the Hello carries no "authentication" object,
																				// GetProperty throws and the attempt ends in the
																				// connection-failure message.
																				string authDataJson = authenticationData.GetRawText();
																				// Handle authentication
																				string authResponse = await Authenticate(authDataJson, password);
																				// Sends the Identify message built by Authenticate;
																				// the server answers with op 2 on success or closes
																				// with an authentication failure.
																				await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(authResponse)), WebSocketMessageType.Text, true, CancellationToken.None);
																				break;
																		// Identified
																		case 2:
																				// Connection is now treated as a success
																				isWebsocketConnected = true;
																				// Change button
																				SwitchSocketButton();
																				break;
																}
														}
												}
										}
								}
						}
				}

				/// <summary>
				/// Builds an op 6 request that sets the text of the input named inputNameText, e.g.
				/// {"op":6,"d":{"requestType":"SetInputSettings","requestId":"1","requestData":{"inputName":"Heart","inputSettings":{"text":"72"}}}};
				/// when the socket is not open the value is dropped without error.
				/// </summary>
				private async Task SendMessageAsync(string message)
				{
						if (socket is { State: WebSocketState.Open })
						{
								var request = JsonSerializer.Serialize(new
								{
										op = 6,
										d = new
										{
												requestType = "SetInputSettings",
												requestId = "1",
												requestData = new
												{
														inputName = inputNameText,
														inputSettings = new
														{
																text = message
														}
												}
										}
								});
								await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(request)), WebSocketMessageType.Text, true, CancellationToken.None);
						}
				}

				/// <summary>
				/// Computes the challenge answer in two rounds: secret = Base64(SHA-256(password +
				/// salt)), then answer = Base64(SHA-256(secret + challenge)); both rounds hash the
				/// Base64 text, not the raw digest bytes.
				/// </summary>
				private async Task<string> Authenticate(string authData, string password)
				{
						using (JsonDocument document = JsonDocument.Parse(authData))
						{
								JsonElement root = document.RootElement;
								string salt = root.GetProperty("salt").GetString();
								string challenge = root.GetProperty("challenge").GetString();

								// Combine password with salt and hash it
								string authHash = await Sha256(password + salt);

								// Combine the resulting hash with the challenge and hash again
								string finalHash = await Sha256(authHash + challenge);

								// Prepare identify request
								return JsonSerializer.Serialize(new
								{
										op = 1,
										d = new
										{
												rpcVersion = 1,
												authentication = finalHash
										}
								});
						}
				}

				/// <summary>
				/// Returns the Base64 text of the 32-byte digest, always 44 characters; the hash
				/// runs on a worker thread and the SHA256 instance is disposed only after that
				/// await completes.
				/// </summary>
				private async Task<string> Sha256(string message)
				{
						using (SHA256 sha256 = SHA256.Create())
						{
								var bytes = Encoding.UTF8.GetBytes(message);
								return Convert.ToBase64String(await Task.Run(() => sha256.ComputeHash(bytes)));
						}
				}

				//
				// Bluetooth
				//
				private static async Task<bool> IsBluetoothLEAvailable()
				{
						// Any device matching BluetoothDevice's selector counts as an available
						// adapter.
						var devices = await DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelector());
						return devices.Count > 0;
				}

				/// <summary>
				/// Received is raised off the UI thread; marshalling the duplicate check and the
				/// Add together onto the UI thread keeps the bound collection from receiving two
				/// entries for one address.
				/// </summary>
				private void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
				{
						Dispatcher.Invoke(() =>
						{
								// Repeat advertisements from an address already listed are
								// ignored, so the first named advertisement is the one kept;
								// nameless advertisements are skipped until one with a name
								// arrives.
								if (!btDevices.Any(d => d.BluetoothAddress == args.BluetoothAddress) && args.Advertisement.LocalName != string.Empty)
								{
										btDevices.Add(args);
								}
						});
				}

				private async void listBoxDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
				{
						if (listBoxDevices.SelectedItem is BluetoothLEAdvertisementReceivedEventArgs selectedDevice)
						{
								// Hide popup
								bluetoothConnectPopup.IsOpen = false;
								// Set mouse cursor
								Mouse.OverrideCursor = Cursors.Wait;
								// Connect
								bluetoothLeDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(selectedDevice.BluetoothAddress);
								// A null result means no device object could be created; the flag
								// stays false and no further lookup is tried.
								if (bluetoothLeDevice == null)
								{
										// An error may only happen if device is already connected elsewhere
										isBluetoothConnected = false;
										Controls.CustomMessageBox.Show(this, "It appears that the selected device is already connected to another device.", "Information");
										Mouse.OverrideCursor = Cursors.Arrow;
										return;
								}
								else
								{
										// Check for Heart Rate service
										var gattServices = await bluetoothLeDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached);
										// Uses an uncached service query, so a sensor whose
										// services changed since the last connection is read
										// afresh.
										var heartRateService = gattServices.Services.FirstOrDefault(s => s.Uuid == GattServiceUuids.HeartRate);
										if (heartRateService != null)
										{
												// Check for Heart Rate Measurement characteristic
												var characteristicsResult = await heartRateService.GetCharacteristicsAsync();
												// If the service exists but lacks the measurement
												// characteristic, no message is shown and the
												// connected flag is left unchanged.
												heartRateCharacteristic = characteristicsResult.Characteristics.FirstOrDefault(c => c.Uuid == GattCharacteristicUuids.HeartRateMeasurement);
												if (heartRateCharacteristic != null)
												{
														// Optional: keep the connection alive
														var gattSession = heartRateCharacteristic.Service.Session;
														if (gattSession != null && gattSession.CanMaintainConnection)
														{
																// Asks the system to keep the link open even without
																// traffic, where the session supports it.
																gattSession.MaintainConnection = true;
														}
														// Server connected
														isBluetoothConnected = true;
														// Set indicator and buttons
														SwitchBluetoothButton();
														// Do necessary steps to notify for updates
														btWatcher.Stop();
														// The handler is attached before notifications are
														// enabled so the first value after the descriptor
														// write is not missed.
														heartRateCharacteristic.ValueChanged += HeartRateCharacteristic_ValueChanged;
														await heartRateCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
												}
										}
										else
										{
												// If no services or character could get found, display error
												isBluetoothConnected = false;
												Controls.CustomMessageBox.Show(this, "It appears that the selected device does not contain a heart rate sensor. Please select a different device.", "Information");
										}
								}

								// Reset mouse Cursor
								Mouse.OverrideCursor = Cursors.Arrow;
						}
				}

				/// <summary>
				/// The GATT notification arrives off the UI thread, so every control read and update
				/// below, and the graph's points, are marshalled through Dispatcher.
				/// </summary>
				private async void HeartRateCharacteristic_ValueChanged(GattCharacteristic? sender, GattValueChangedEventArgs args)
				{
						// Heart Rate Measurement values start with a flags byte; this reads and
						// discards it and takes the next byte as the rate, e.g. bytes 0x00 0x48
						// give 72 BPM.
						var reader = Windows.Storage.Streams.DataReader.FromBuffer(args.CharacteristicValue);
						reader.ReadByte();
						byte heartRate = reader.ReadByte();
						// Update: Get heart rate value
						lastHeartRateTime = DateTime.Now;
						// Update for websockets
						await SendMessageAsync($"{heartRate}");
						// Update website source
						WebSource.WebServer.currentHeartRate = heartRate.ToString();
						// Display number on window
						Dispatcher.Invoke(() => textBlockCurrentHeartRate.Text = $"{heartRate}");
						// Each control update is a separate synchronous Invoke, so they are
						// applied in this order before the graph update below.
						Dispatcher.Invoke(() => textBlockHeartRate.Text = $"{heartRate}");
						Dispatcher.Invoke(() => Title = $"{appName} [{heartRate} BPM]");
						// Hide 'Wait for data' message
						if (Dispatcher.Invoke(() => textBlockWaitForData.Visibility) == Visibility.Visible)
						{
								// The wait-for-data hint is hidden by the first value and shown
								// again only by code outside this class.
								Dispatcher.Invoke(() => textBlockWaitForData.Visibility = Visibility.Collapsed);
						}
						// Start timer
						if (!heartRateTimer.IsEnabled)
						{
								// The first value of a session clears any history left from an
								// earlier connection, so the graph starts empty before the timer
								// begins marking the session as running.
								Dispatcher.Invoke(() => { heartRatePoints.Clear(); HeartRatePolyline.Points.Clear(); });
								heartRateTimer.Start();
						}
						// Display graph
						Dispatcher.Invoke(() => UpdateHeartRateGraph(heartRate));
				}

				/// <summary>
				/// Checks once per second; after more than 8 seconds without data it disconnects
				/// only when the characteristic or its service is gone or reading them throws,
				/// otherwise it keeps waiting. Example: last value at 10:00:00, a tick at 10:00:09
				/// sees 9 seconds and performs the check.
				/// </summary>
				private void HeartRateTimer_Tick(object? sender, EventArgs e)
				{
						// Disconnect bluetooth after 8sec without new data if the service is gone
						if ((DateTime.Now - lastHeartRateTime).TotalSeconds > 8)
						{
								try
								{
										if (heartRateCharacteristic == null || heartRateCharacteristic.Service == null)
										{
												DisconnectBluetooth();
										}
								}
								catch
								{
										DisconnectBluetooth();
								}
						}
				}

				//
				// Graph
				//
				private void UpdateHeartRateGraph(int heartRate)
				{
						// Must run on the UI thread because heartRatePoints is only touched there.
						currentHeartRate = heartRate;
						double xPos = heartRatePoints.Count * pointInterval;
						// Adjust maxHeartRate if necessary
						if (heartRatePoints.Count > 0)
						{
								// The maximum includes the oldest point even if it is evicted a
								// few lines later, e.g. a history peaking at 90 with a new value
								// of 80 still scales to 90 for this sample.
								maxHeartRate = Math.Max(heartRatePoints.Max(point => point.Y), heartRate);
						}
						else
						{
								maxHeartRate = heartRate;
						}
						// Add value
						heartRatePoints.Add(new Point(xPos, heartRate));
						// Remove last value if maxPoints is reached
						if (heartRatePoints.Count > maxPoints)
						{
								// Only one point is ever added per call, so removing a single
								// point keeps the history at maxPoints.
								heartRatePoints.RemoveAt(0);
						}
						// Shift all points to the left
						for (int i = 0; i < heartRatePoints.Count; i++)
						{
								// Re-numbers X by index, so the newest point is always at (Count -
								// 1) * 8; once the history is full every sample shifts the curve
								// left by one step.
								heartRatePoints[i] = new Point(i * pointInterval, heartRatePoints[i].Y);
						}
						// Normalize the heart rate values
						Application.Current.Dispatcher.Invoke(() =>
						{
								HeartRatePolyline.Points.Clear();
								foreach (var point in heartRatePoints)
								{
										// Maps a rate into a 65-pixel-high area with the top at
										// maxHeartRate + yOffset, inverted because screen Y grows
										// downward; e.g. 80 BPM with a maximum of 100 gives 65 -
										// 80 / 160 * 65 = 32.5.
										double normalizedHeartRatePoint = 65 - (point.Y / (maxHeartRate + yOffset) * 65);
										HeartRatePolyline.Points.Add(new Point(point.X, normalizedHeartRatePoint));
								}
								// Shows the scale top, e.g. "160 bpm" for a maximum of 100.
								textBlockMaxValue.Text = $"{maxHeartRate + yOffset} bpm";
						});
						// Display graph in windowed mode
						Application.Current.Dispatcher.BeginInvoke(() =>
						{
								if (graphWindow != null && graphWindow.IsLoaded)
								{
										// Queued rather than run inline, and passes the same list
										// instance, so the graph window draws whatever the list
										// holds when the queued call runs.
										graphWindow.RefreshGraph(heartRatePoints, maxHeartRate, yOffset, heartRate);
								}
						});
				}

				//
				// Connect/Disconnect
				//
				private async void ConnectSocket()
				{
						// The port may be empty because ConnectToWebSocketAsync supplies a
						// default; address and password may not.
						if (serverAddressTextBox.Text == string.Empty || passwordBox.Password == string.Empty)
						{
								Controls.CustomMessageBox.Show(this, "Please set Server Address and Password first!" , "Information");
								return;
						}

						// Save settings
						SaveSettings();

						// Connect Socket
						await ConnectToWebSocketAsync();
						// Settings were saved before connecting, so entered details persist even
						// when the connection fails.
						return;
				}

				/// <summary>
				/// Only starts the close handshake and blocks until it is sent; resetting the flag,
				/// button and inputs is left to the close branch of ReceiveMessages.
				/// </summary>
				private void DisconnectSocket()
				{
						// Close connection
						if (socket != null && socket.State == WebSocketState.Open)
						{
								socket.CloseAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait();
								return;
						}
				}

				private async void ConnectBluetooth()
				{
						// The list is cleared on both paths so a new scan never shows devices from
						// an earlier one.
						if (await IsBluetoothLEAvailable())
						{
								// Start watcher
								btDevices.Clear();
								btWatcher.Start();
								// The popup shows the list while the watcher fills it; choosing an
								// entry closes it and connects.
								bluetoothConnectPopup.IsOpen = true;
						}
						else
						{
								// Notify user
								btDevices.Clear();
								Controls.CustomMessageBox.Show(this, "It appears that no Bluetooth LE adapter is available on your system." , "Information");
						}
				}

				/// <summary>
				/// Stops the timer first so no tick can start a second disconnect while this one
				/// awaits.
				/// </summary>
				private async void DisconnectBluetooth()
				{
						// Stop timer
						if (heartRateTimer.IsEnabled)
						{
								heartRateTimer.Stop();
						}
						// Close connection
						if (bluetoothLeDevice != null)
						{
								Mouse.OverrideCursor = Cursors.Wait;
								try
								{
										if (heartRateCharacteristic != null)
										{
												// Turns notifications off on the device; failures
												// such as an out-of-range sensor are swallowed so
												// the rest of the teardown still runs.
												await heartRateCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
												if (heartRateCharacteristic.Service != null)
												{
														heartRateCharacteristic.Service.Dispose();
												}
										}
								}
								catch { }
								// Check to prevent exceptions when disconnecting from
								// a device which is, for example, out of range
								if (heartRateCharacteristic != null)
								{
										// Detaching the handler prevents a late notification from
										// restarting the timer or redrawing the cleared graph.
										heartRateCharacteristic.ValueChanged -= HeartRateCharacteristic_ValueChanged;
								}
								// Disconnect and dispose
								bluetoothLeDevice.Dispose();
								// Nulling the device makes a repeated call skip the teardown and
								// only refresh the button.
								bluetoothLeDevice = null;
								isBluetoothConnected = false;
								// Reset Text
								Dispatcher.Invoke(() => textBlockCurrentHeartRate.Text = string.Empty);
								Dispatcher.Invoke(() => textBlockHeartRate.Text = "--");
								Dispatcher.Invoke(() => Title = appName);
								// Reset graph
								heartRatePoints.Clear();
								Dispatcher.Invoke(() =>
								{
										HeartRatePolyline.Points.Clear();
								});
								// Passed below so an open graph window also shows an empty graph
								// with a value of 0.
								currentHeartRate = 0;
								await Application.Current.Dispatcher.BeginInvoke(() =>
								{
										if (graphWindow != null && graphWindow.IsLoaded)
										{
												graphWindow.RefreshGraph(heartRatePoints, maxHeartRate, yOffset, currentHeartRate);
										}
								});
						}
						// Set indicator and buttons
						SwitchBluetoothButton();
						// Reset mouse Cursor
						Mouse.OverrideCursor = Cursors.Arrow;
				}

				//
				// Buttons
				//
				private void SwitchSocketButton()
				{
						// Sets controls directly, so callers must already be on the UI thread.
						if (isWebsocketConnected)
						{
								// Change text and style
								connectSocket.Content = "WebSocket Disconnect";
								connectSocket.Style = (Style)FindResource("RedButtonStyle");
						}
						else
						{
								// Change text and style
								connectSocket.Content = "WebSocket Connect";
								connectSocket.Style = (Style)FindResource("GreenButtonStyle");
						}
				}

				private void SwitchBluetoothButton()
				{
						// Marshals through Dispatcher, so it can be called from Bluetooth
						// callbacks as well as the UI thread.
						if (isBluetoothConnected)
						{
								// Change text and style
								Dispatcher.Invoke(() => connectBluetooth.Content = "Bluetooth Disconnect");
								Dispatcher.Invoke(() => connectBluetooth.Style = (Style)FindResource("RedButtonStyle"));
						}
						else
						{
								// Change text and style
								Dispatcher.Invoke(() => connectBluetooth.Content = "Bluetooth Connect");
								Dispatcher.Invoke(() => connectBluetooth.Style = (Style)FindResource("GreenButtonStyle"));
						}
				}

				//
				// Feedback
				//
				private bool EmailVerification(string emailAddress)
				{
						try
						{
								// Parsing is the only check; SendFeedback never calls this with
								// empty text.
								_ = new MailAddress(emailAddress);
								return true;
						}
						catch (FormatException)
						{
								// FormatException means that the email address is invalid
								return false;
						}
				}

				/// <summary>
				/// An optional e-mail address must parse as a mail address; the message is then
				/// posted as JSON with a fixed title, and on success, failure status or exception
				/// alike the popup closes and both fields are cleared.
				/// </summary>
				private async Task SendFeedback()
				{
						// First validate user-entered email address
						if (textBoxFeedbackEmail.Text != string.Empty && !EmailVerification(textBoxFeedbackEmail.Text))
						{
								feedbackPopup.IsOpen = false;
								Controls.CustomMessageBox.Show(this, "You have entered an invalid E-Mail address! Please try again.", "Information");
								return;
						}
						// Prepare Json
						string email = string.IsNullOrEmpty(textBoxFeedbackEmail.Text) ? string.Empty : $" [{textBoxFeedbackEmail.Text}]";
						var messageData = new
						{
								title = "Feedback",
								text = $"{textBoxFeedback.Text}{email}"
						};
						// Send Api call
						using (var client = new HttpClient())
						{
								// Prepare
								client.DefaultRequestHeaders.Authorization = feedbackApiAuth;
								var jsonString = JsonSerializer.Serialize(messageData);
								var content = new StringContent(jsonString, Encoding.UTF8, "application/json");
								// Submit
								try
								{
										var response = await client.PostAsync(feedbackApiUri, content);
										if (response.IsSuccessStatusCode)
										{
												feedbackPopup.IsOpen = false;
												textBoxFeedback.Text = string.Empty;
												textBoxFeedbackEmail.Text = string.Empty;
												Controls.CustomMessageBox.Show(this, "Feedback was submitted successfully!", "Information");
										}
										else
										{
												feedbackPopup.IsOpen = false;
												textBoxFeedback.Text = string.Empty;
												textBoxFeedbackEmail.Text = string.Empty;
												Controls.CustomMessageBox.Show(this, "Error submitting feedback! Please try again later.", "Information");
										}
								}
								catch
								{
										feedbackPopup.IsOpen = false;
										textBoxFeedback.Text = string.Empty;
										textBoxFeedbackEmail.Text = string.Empty;
										Controls.CustomMessageBox.Show(this, "Error submitting feedback! Please try again later.", "Information");
								}
						}
				}

				//
				// Settings API
				//
				private void SaveSettings()
				{
						// Password is not encrypted, so just encode it with Base64 to hide it in config file		
						HRWS.Properties.Settings.Default.ObsAddress = Convert.ToBase64String(Encoding.UTF8.GetBytes(serverAddressTextBox.Text));
						// Each field is stored as the Base64 of its UTF-8 bytes, so an empty field
						// is stored as an empty string.
						HRWS.Properties.Settings.Default.ObsPort = Convert.ToBase64String(Encoding.UTF8.GetBytes(serverPortTextBox.Text));
						HRWS.Properties.Settings.Default.ObsPassword = Convert.ToBase64String(Encoding.UTF8.GetBytes(passwordBox.Password));
						HRWS.Properties.Settings.Default.ObsInputName = Convert.ToBase64String(Encoding.UTF8.GetBytes(inputNameTextBox.Text));
						HRWS.Properties.Settings.Default.Save();
				}

				/// <summary>
				/// Decodes each field back to text; an empty stored value decodes to an empty
				/// string, while text that is not valid Base64 throws during construction.
				/// </summary>
				private void LoadSettings()
				{
						// Password is not encrypted, so just decode Base64 to get it from config file
						Dispatcher.Invoke(() => serverAddressTextBox.Text = Encoding.UTF8.GetString(Convert.FromBase64String(HRWS.Properties.Settings.Default.ObsAddress)));
						Dispatcher.Invoke(() => serverPortTextBox.Text = Encoding.UTF8.GetString(Convert.FromBase64String(HRWS.Properties.Settings.Default.ObsPort)));
						Dispatcher.Invoke(() => passwordBox.Password = Encoding.UTF8.GetString(Convert.FromBase64String(HRWS.Properties.Settings.Default.ObsPassword)));
						Dispatcher.Invoke(() => inputNameTextBox.Text = Encoding.UTF8.GetString(Convert.FromBase64String(HRWS.Properties.Settings.Default.ObsInputName)));
						// Restore window position if saved
						var settings = HRWS.Properties.Settings.Default;
						// Both zero is treated as nothing saved, leaving the XAML startup location
						// in effect.
						if (settings.WindowPositionTop != 0 || settings.WindowPositionLeft != 0)
						{
								WindowStartupLocation = WindowStartupLocation.Manual;
								Top = HRWS.Properties.Settings.Default.WindowPositionTop;
								Left = HRWS.Properties.Settings.Default.WindowPositionLeft;
						}
				}

				/// <summary>
				/// Upgrade copies values from the previous settings version; clearing and saving
				/// the flag makes this run only while the stored flag is still true.
				/// </summary>
				private void CheckSettingsUpgrade()
				{
						if (HRWS.Properties.Settings.Default.UpgradeRequired)
						{
								HRWS.Properties.Settings.Default.Upgrade();
								HRWS.Properties.Settings.Default.UpgradeRequired = false;
								HRWS.Properties.Settings.Default.Save();
						}
				}

				private bool IsAppNameModified()
				{
						// Get application name
						var runningApp = Process.GetCurrentProcess();
						// ProcessName has no extension and the comparison ignores case, so
						// hrws.exe counts as unchanged.
						var expectedAppName = @"HRWS";
						// Compare the running application's name with the expected name
						if (!runningApp.ProcessName.Equals(expectedAppName, StringComparison.OrdinalIgnoreCase))
						{
								return true;
						}
						else
						{
								return false;
						}
				}

				//
				// Handle Hamburger Menu
				//
				private void HamburgerButton_Click(object sender, RoutedEventArgs e)
				{
						if (!isHamburgerMenuOpen)
						{
								isHamburgerMenuOpen = true;
								HamburgerPopup.IsOpen = true;
								// The button stays disabled while the popup is open and is
								// re-enabled by HamburgerPopup_Closed, which also runs when the
								// popup closes for any other reason.
								HamburgerButton.IsEnabled = false;
						}
						else
						{
								isHamburgerMenuOpen = false;
								HamburgerPopup.IsOpen = false;
						}
				}

				private void HamburgerPopup_Closed(object? sender, EventArgs e)
				{
						isHamburgerMenuOpen = false;
						HamburgerButton.IsEnabled = true;
				}

				private void HamburgerMenuButtonHelp_Click(object sender, RoutedEventArgs e)
				{
						HamburgerPopup.IsOpen = false;
						helpPopup.IsOpen = true;
				}

				private void HamburgerMenuButtonFeedback_Click(object sender, RoutedEventArgs e)
				{
						HamburgerPopup.IsOpen = false;
						feedbackPopup.IsOpen = true;
				}

				private void HamburgerMenuButtonChangelog_Click(object sender, RoutedEventArgs e)
				{
						textBlockVersion.Foreground = new SolidColorBrush(Colors.White);
						// Requires a non-empty version and at least one release note; otherwise
						// the popup shows the red error text.
						if (updateInfo != null && updateInfo.version?.Any() == true && updateInfo.releaseNotes?.Any() == true)
						{
								textBlockVersion.Text = updateInfo.version;
								itemsChangelog.ItemsSource = updateInfo.releaseNotes;
						}
						else
						{
								textBlockVersion.Text = "Currently unable to load the changelog";
								textBlockVersion.Foreground = new SolidColorBrush(Colors.Red);
						}
						HamburgerPopup.IsOpen = false;
						changelogPopup.IsOpen = true;
				}

				//
				// Handle Link click
				//
				private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
				{
						// Shell execution hands the address to the system's default handler
						// instead of starting it as a program.
						Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
						e.Handled = true;
				}

				//
				// Handle OK for Help Popup
				//
				private void buttonHelpOk_Click(object sender, RoutedEventArgs e)
				{
						helpPopup.IsOpen = false;
				}

				//
				// Handle Cancel/Close for Feedback Popup
				//
				private void buttonFeedbackCancel_Click(object sender, RoutedEventArgs e)
				{
						feedbackPopup.IsOpen = false;
						textBlockFeedbackSubmitError.Visibility = Visibility.Collapsed;
				}

				//
				// Handle Submit for Feedback Popup
				//
				private async void buttonFeedbackSubmit_Click(object sender, RoutedEventArgs e)
				{
						// Validate
						if (textBoxFeedback.Text == string.Empty)
						{
								textBlockFeedbackSubmitError.Visibility = Visibility.Visible;
								return;
						}
						else
						{
								textBlockFeedbackSubmitError.Visibility = Visibility.Collapsed;
								// Send feedback
								await SendFeedback();
						}
				}

				//
				// Handle OK for Changelog Popup
				//
				private void buttonChangelogOk_Click(object sender, RoutedEventArgs e)
				{
						changelogPopup.IsOpen = false;
				}

				//
				// Handle input checks for server input
				//
				private void serverAddressTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
				{
						// Regex to allow only digits and the '.' character
						Regex regex = new Regex(@"[^0-9.]+");
						// Rejects typed text containing anything other than digits and dots, so
						// only numeric addresses can be typed.
						e.Handled = regex.IsMatch(e.Text);
				}
				private void serverAddressTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
				{
						if (e.DataObject.GetDataPresent(typeof(string)))
						{
								string pasteText = (string)e.DataObject.GetData(typeof(string));
								// Pasted text must consist entirely of digits and dots, matching
								// the typing filter above.
								Regex regex = new Regex(@"^[0-9.]+$");
								if (!regex.IsMatch(pasteText))
								{
										e.CancelCommand(); // Prevent invalid input
								}
						}
						else
						{
								e.CancelCommand(); // Prevent non-text input
						}
				}

				private void serverPortTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
				{
						// Checks only the first character of the typed text.
						if (!char.IsDigit(e.Text, 0))
						{
								e.Handled = true;
								return;
						}
				}

				private void serverPortTextBox_Pasting(object sender, DataObjectPastingEventArgs e)
				{
						if (e.DataObject.GetDataPresent(typeof(string)))
						{
								string text = (string)e.DataObject.GetData(typeof(string));
								// A paste is accepted only if the pasted text alone parses to a
								// number from 0 to 65535.
								if (!int.TryParse(text, out int value) || value > 65535 || value < 0)
								{
										e.CancelCommand();
								}
						}
						else
						{
								e.CancelCommand();
						}
				}

				//
				// Handle Connect button(s)
				//
				private void connectSocket_Click(object sender, RoutedEventArgs e)
				{
						if (!isWebsocketConnected)
						{
								// ConnectSocket is async void, so this returns at once and the
								// flag flips later when the server identifies the client.
								ConnectSocket();
						}
						else
						{
								DisconnectSocket();
						}
				}

				private void connectBluetooth_Click(object sender, RoutedEventArgs e)
				{
						if (!isBluetoothConnected)
						{
								// Starts a scan when not connected; the actual connection is made
								// by the device list selection.
								ConnectBluetooth();
						}
						else
						{
								DisconnectBluetooth();
						}
				}

				private void buttonBluetoothPopupClose_Click(object sender, RoutedEventArgs e)
				{
						// Closing the popup without choosing a device also ends the scan.
						btWatcher.Stop();
						bluetoothConnectPopup.IsOpen = false;
				}

				//
				// Handle Settings click
				//
				private void buttonWebSourceSettings_Click(object sender, RoutedEventArgs e)
				{
						webSourcePopup.IsOpen = true;
						// Select the stored selection
						string selTag = HRWS.Properties.Settings.Default.WebSourceStyle;
						if (selTag != string.Empty)
						{
								// Cast the Items collection to ListBoxItem and select the user selection
								foreach (var item in listBoxWebSourceStyles.Items.Cast<ListBoxItem>())
								{
										// If no item's Tag matches the stored value, the previous
										// selection is left as it was.
										if (item.Tag != null && item.Tag.ToString() == selTag)
										{
												listBoxWebSourceStyles.SelectedItem = item;
												break;
										}
								}
						}
						else
						{
								listBoxWebSourceStyles.SelectedIndex = 0;
						}
						// Keyboard focus lets arrow keys move through the styles right away.
						listBoxWebSourceStyles.Focus();
				}

				//
				// Handle WebServer URLs
				//
				private async void HyperlinkWebServer_Click(object sender, RoutedEventArgs e)
				{
						// Copy the clicked URL to the clipboard
						if (sender is Hyperlink hyperlink)
						{
								// Copies the link instead of navigating to it and shows a
								// confirmation tooltip for 1.5 seconds.
								Clipboard.SetText(hyperlink.NavigateUri.ToString());
								toolTipClipboard.IsOpen = true;
								await Task.Delay(1500);
								toolTipClipboard.IsOpen = false;
						}
				}

				//
				// Handle web source style selection
				//
				private void listBoxWebSourceStyles_SelectionChanged(object sender, SelectionChangedEventArgs e)
				{
						if (listBoxWebSourceStyles.SelectedItem is ListBoxItem selectedItem && selectedItem.Tag != null)
						{
								// Saved on every selection change, so the choice persists even if
								// the popup is closed another way.
								HRWS.Properties.Settings.Default.WebSourceStyle = selectedItem.Tag.ToString();
								HRWS.Properties.Settings.Default.Save();
						}
				}

				//
				// Handle OK for WebSource Popup
				//
				private void buttonWebSourceSettingsOk_Click(object sender, RoutedEventArgs e)
				{
						webSourcePopup.IsOpen = false;
				}

				//
				// Enable up/down strike of ListViews (dpi scaling)
				//
				private void PopupElement_MouseDown(object sender, MouseButtonEventArgs e)
				{
						// Check if the parent window is active
						if (!Application.Current.MainWindow.IsActive)
						{
								// Bring the parent window to the foreground
								var hwnd = new System.Windows.Interop.WindowInteropHelper(Application.Current.MainWindow).Handle;
								// Brings the main window to the front first, since its popups only
								// take keyboard focus while it is active.
								SetForegroundWindow(hwnd);
						}
						// Focus on the element
						var element = sender as UIElement;
						// Focuses the clicked element only when focus is not already inside it, so
						// the current selection in a list is kept.
						if (element?.IsKeyboardFocusWithin != true)
						{
								element?.Focus();
						}
				}

				//
				// Handle Graph click
				//
				private void buttonOpenGraphWindow_Click(object sender, RoutedEventArgs e)
				{
						// A closed GraphWindow cannot be shown again, so a new one is created,
						// placed just below the main window's top-left corner.
						if (graphWindow == null || !graphWindow.IsLoaded)
						{
								graphWindow = new GraphWindow
								{
										Owner = this,
										Left = Left + 2,
										Top = Top + 80
								};
								graphWindow.Show();
								// Draws the existing history immediately instead of waiting for
								// the next heart rate value.
								graphWindow.RefreshGraph(heartRatePoints, maxHeartRate, yOffset, currentHeartRate);
						}
						else
						{
								graphWindow.Activate();
						}
				}
		}
}
