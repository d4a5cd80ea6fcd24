/*
 * Runs a desktop print server. It announces the machine's IPv4 address by UDP broadcast every two
 * seconds, accepts WebSocket connections on three TCP ports through a hand-written handshake and
 * frame parser, and prints images that clients send as base64 inside JSON. Port 8086 answers with
 * the address in one frame and then closes. On 8084 and 8085, each client that is not blocked is
 * registered in ConnectedDevices, pinged every five seconds and read until it closes. Per-device
 * state sits in dictionaries keyed by the id from the query string, and RemoveDevice clears it
 * when the device goes. Bound collections and the log are changed through the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Drawing.Printing;
using System.Text.Json;
using System.Timers;

namespace CalroLin
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Holds the log newest-first. AddLog prepends each line and cuts the text to 10000
        /// characters.
        /// </summary>
        public string LogText { get => _logText; set { _logText = value; OnPropertyChanged("LogText"); } }
        
        private int _printedFilesCount = 0;
        /// <summary>
        /// Goes up once for each copy whose Print() call returns without throwing.
        /// </summary>
        public int PrintedFilesCount { get => _printedFilesCount; set { _printedFilesCount = value; OnPropertyChanged("PrintedFilesCount"); } }

        private bool _isDuplicateModeEnabled;
        /// <summary>
        /// The setter acts only on a real change, so the saved setting and the log line are written
        /// once per toggle. Because the field starts false, the constructor's assignment logs only
        /// when the saved value is true.
        /// </summary>
        public bool IsDuplicateModeEnabled 
        { 
            get => _isDuplicateModeEnabled; 
            set 
            { 
                if (_isDuplicateModeEnabled != value) 
                {
                    _isDuplicateModeEnabled = value; 
                    OnPropertyChanged("IsDuplicateModeEnabled");
                    AppSettings.DuplicateEnabled = value;
                    AddLog($"🔄 Duplicate Side-by-Side Mode: {(value ? "ON" : "OFF")}");
                }
            } 
        }
        
        /// <summary>
        /// These derived properties raise no notifications of their own. RegisterDevice,
        /// RemoveDevice and DisconnectDevice raise them by name after changing the collections.
        /// </summary>
        public string ConnectedDevicesCount => ConnectedDevices.Count.ToString();
        
        public string AppVersion => $"v{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(3)}";

        public System.Windows.Media.Brush DeviceStatusColor => ConnectedDevices.Count > 0 ? System.Windows.Media.Brushes.Green : System.Windows.Media.Brushes.Gray;
        public Visibility NoJobsVisibility => PrintJobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility NoDevicesVisibility => ConnectedDevices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility BlockedDevicesVisibility => BlockedDevices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        public string ConnectionInfo => $"Broadcasting: {_localIpAddress} • Ports: 8084, 8085, 8086";

        public ObservableCollection<ConnectedDevice> ConnectedDevices { get; set; } = new ObservableCollection<ConnectedDevice>();
        public ObservableCollection<ConnectedDevice> BlockedDevices { get; set; } = new ObservableCollection<ConnectedDevice>();
        public ObservableCollection<PrintJob> PrintJobs { get; set; } = new ObservableCollection<PrintJob>();
        
        private string _logText = "";
        /// <summary>
        /// Every dictionary is keyed by device id. The ping timers, sockets and blocked ids are
        /// locked because socket tasks, timer callbacks and UI clicks all reach them.
        /// </summary>
        private Dictionary<string, System.Timers.Timer> _pingTimers = new Dictionary<string, System.Timers.Timer>();
        private Dictionary<string, StringBuilder> _messageBuffers = new Dictionary<string, StringBuilder>();
        private Dictionary<string, TcpClient> _activeClients = new Dictionary<string, TcpClient>();
        private HashSet<string> _blockedDeviceIds = new HashSet<string>();
        
        private string _localIpAddress;
        private UdpClient _udpBroadcaster;
        private TcpListener _listener8086;
        private TcpListener _listener8084;
        private TcpListener _listener8085;

        // Printing Variables
        private PrintDocument _printDocument;
        /// <summary>
        /// This is the job that PrintDocument_PrintPage draws. PrintImage sets it just before each
        /// Print() call.
        /// </summary>
        private PrintJob _currentJobToPrint;

        public MainWindow()
        {
            InitializeComponent();
            // The window is its own binding source, so the XAML binds straight to these
            // properties.
            this.DataContext = this;
            
            // Check for updates using AutoUpdater.NET
            AutoUpdaterDotNET.AutoUpdater.AppTitle = "CalroLin";
            AutoUpdaterDotNET.AutoUpdater.Icon = CalroLin.Properties.Resources.logo;
            AutoUpdaterDotNET.AutoUpdater.Start("https://updates.example/printer-partner/windows/update.xml", null);
            
            // Assigning through the property persists the value and logs it, but only when it
            // differs from the default false.
            IsDuplicateModeEnabled = AppSettings.DuplicateEnabled;
            // The address must be known before the broadcaster and the discovery port start, since
            // both send it.
            _localIpAddress = GetLocalIPAddress();
            AddLog("Local IP: " + _localIpAddress);
            StartUDPBroadcast();
            StartWebSocketServer(8086, "IP Discovery");
            StartWebSocketServer(8084, "Mobile");
            StartWebSocketServer(8085, "Web");
        }

        /// <summary>
        /// Returns the first IPv4 address in the host's DNS entry, or loopback when the entry has
        /// none.
        /// </summary>
        private string GetLocalIPAddress()
        {
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
                if (ip.AddressFamily == AddressFamily.InterNetwork) return ip.ToString();
            return "127.0.0.1";
        }

        private void StartUDPBroadcast()
        {
            try
            {
                _udpBroadcaster = new UdpClient();
                _udpBroadcaster.EnableBroadcast = true;
                var remote = new IPEndPoint(IPAddress.Broadcast, 41234);
                var bytes = Encoding.UTF8.GetBytes(_localIpAddress);
                Task.Run(async () =>
                {
                    AddLog("UDP Broadcast ready on port 41234");
                    // Runs for the life of the process. A failed send is logged and the loop goes
                    // on after the two-second delay.
                    while (true)
                    {
                        try { await _udpBroadcaster.SendAsync(bytes, bytes.Length, remote); } catch (Exception ex) { AddLog("UDP Error: " + ex.Message); }
                        await Task.Delay(2000);
                    }
                });
            }
            catch (Exception ex) { AddLog("Failed to start UDP: " + ex.Message); }
        }

        /// <summary>
        /// Each port gets its own thread-pool task. If the bind fails, only that port's task logs
        /// and ends, and the other servers keep running.
        /// </summary>
        private void StartWebSocketServer(int port, string name)
        {
            Task.Run(async () =>
            {
                try
                {
                    var listener = new TcpListener(IPAddress.Any, port);
                    listener.Start();
                    AddLog($"✅ Server listening on port {port} ({name})");
                    if (port == 8086) _listener8086 = listener;
                    else if (port == 8084) _listener8084 = listener;
                    else if (port == 8085) _listener8085 = listener;
                    
                    while (true)
                    {
                        var client = await listener.AcceptTcpClientAsync();
                        AddLog($"🔌 New connection on port {port}");
                        // Not awaited, so the accept loop takes the next client at once.
                        // HandleClientAsync catches and logs its own errors.
                        _ = HandleClientAsync(client, port);
                    }
                }
                catch (Exception ex) { AddLog($"❌ Port {port} failed: {ex.Message}"); }
            });
        }

        private async Task HandleClientAsync(TcpClient client, int port)
        {
            // These are placeholders. ParseQueryParams replaces the id after a valid handshake.
            // For a non-WebSocket request the finally block removes this unused id, which matches
            // nothing.
            string deviceId = Guid.NewGuid().ToString();
            string deviceName = "Unknown";
            var stream = client.GetStream();

            try
            {
                // Takes the whole HTTP upgrade request from a single read of at most 64 KiB.
                var buffer = new byte[65536];
                var len = await stream.ReadAsync(buffer, 0, buffer.Length);
                var request = Encoding.UTF8.GetString(buffer, 0, len);
                
                // Requests that are not an upgrade get no reply and are closed by the finally
                // block.
                if (request.Contains("GET") && request.Contains("Upgrade: websocket"))
                {
                    // In a .NET regex "." stops at "\n" but matches "\r", so the capture ends with
                    // "\r", and Trim removes it.
                    var keyMatch = System.Text.RegularExpressions.Regex.Match(request, "Sec-WebSocket-Key: (.*)");
                    var secWebsocketKey = keyMatch.Groups[1].Value.Trim();
                    var acceptKey = GenerateAcceptKey(secWebsocketKey);

                    // The request line looks like "GET /?id=abc&name=Phone HTTP/1.1". Only that
                    // line carries the query parameters.
                    var requestLine = request.Split(new[] { "\r\n" }, StringSplitOptions.None)[0];
                    string eventName, ip;
                    ParseQueryParams(requestLine, out deviceId, out deviceName, out eventName, out ip);

                    var response = "HTTP/1.1 101 Switching Protocols\r\n" +
                                   "Connection: Upgrade\r\n" +
                                   "Upgrade: websocket\r\n" +
                                   "Sec-WebSocket-Accept: " + acceptKey + "\r\n\r\n";
                    var responseBytes = Encoding.UTF8.GetBytes(response);
                    await stream.WriteAsync(responseBytes, 0, responseBytes.Length);
                    AddLog($"✅ Handshake complete for {deviceName} on {port}");

                    // The discovery port sends one text frame holding the address, then returns,
                    // so the finally block closes the socket.
                    if (port == 8086)
                    {
                        var frame = EncodeFrame(_localIpAddress);
                        await stream.WriteAsync(frame, 0, frame.Length);
                        AddLog("✅ IP sent to " + deviceName);
                        return;
                    }

                    bool isBlocked;
                    // The block check runs after the 101 reply. A blocked client therefore sees a
                    // completed handshake followed by an immediate close.
                    lock(_blockedDeviceIds) { isBlocked = _blockedDeviceIds.Contains(deviceId); }
                    if (isBlocked)
                    {
                        AddLog($"🚫 Blocked connection attempt from {deviceName}");
                        return;
                    }

                    // A client-supplied ip parameter wins. Otherwise the socket's remote address
                    // is shown.
                    RegisterDevice(deviceId, deviceName, ip == "Unknown" ? ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString() : ip, eventName);
                    // The socket is stored so DisconnectDevice can close it, which ends the read
                    // loop below.
                    lock(_activeClients) { _activeClients[deviceId] = client; }
                    StartPing(client, deviceId, deviceName);
                    // Returns when the peer closes or sends a close frame. Read errors reach the
                    // catch block, and the finally block then unregisters the device.
                    await ReadLoop(stream, deviceId, deviceName);
                }
            }
            catch (Exception ex) { AddLog($"❌ Error handling client {deviceName}: {ex.Message}"); }
            finally
            {
                RemoveDevice(deviceId);
                client.Close();
            }
        }

        /// <summary>
        /// Reads one frame per pass: a 2-byte header, an optional extended length, an optional
        /// 4-byte mask, then the payload. Decoded text is added to the device's buffer, and the
        /// buffer is dispatched once it looks like a whole JSON object, so a message split across
        /// frames is joined back together. The FIN bit is not read, and only the close opcode is
        /// treated specially.
        /// </summary>
        private async Task ReadLoop(NetworkStream stream, string deviceId, string deviceName)
        {
            _messageBuffers[deviceId] = new StringBuilder();
            while (true)
            {
                byte[] header = new byte[2];
                int r = await ReadExact(stream, header, 0, 2);
                // A result of 0 means the peer closed before a new header arrived.
                if (r == 0) break;

                // The opcode is the low nibble of byte 0, and the mask flag is the top bit of byte
                // 1. Ping, pong and binary frames fall through and are handled like text.
                int opcode = header[0] & 0x0F;
                bool masked = (header[1] & 0x80) != 0;
                long payloadLength = header[1] & 0x7F;

                if (opcode == 0x8) break;

                // A length of 126 means the real length follows in 2 big-endian bytes. They are
                // reversed for a little-endian BitConverter, so 0x01 0x00 gives 256.
                if (payloadLength == 126)
                {
                    byte[] lenBytes = new byte[2];
                    await ReadExact(stream, lenBytes, 0, 2);
                    Array.Reverse(lenBytes);
                    payloadLength = BitConverter.ToUInt16(lenBytes, 0);
                }
                else if (payloadLength == 127)
                {
                    byte[] lenBytes = new byte[8];
                    await ReadExact(stream, lenBytes, 0, 8);
                    Array.Reverse(lenBytes);
                    payloadLength = (long)BitConverter.ToUInt64(lenBytes, 0);
                }

                // When the frame is masked, each payload byte i is XORed with mask[i % 4].
                byte[] mask = new byte[4];
                if (masked) await ReadExact(stream, mask, 0, 4);

                // The size is capped before allocating. The exception ends the connection through
                // HandleClientAsync's catch and finally blocks.
                if (payloadLength > 10000000) throw new Exception("Frame too large: " + payloadLength + " bytes");
                byte[] payload = new byte[payloadLength];
                int bytesRead = 0;
                while (bytesRead < payloadLength)
                {
                    int n = await stream.ReadAsync(payload, bytesRead, (int)(payloadLength - bytesRead));
                    if (n == 0) throw new Exception("Connection closed during payload read");
                    bytesRead += n;
                }

                if (masked)
                    for (int i = 0; i < payloadLength; i++)
                        payload[i] = (byte)(payload[i] ^ mask[i % 4]);

                var partialData = Encoding.UTF8.GetString(payload);
                _messageBuffers[deviceId].Append(partialData);
                var message = _messageBuffers[deviceId].ToString();

                // Completeness is judged only by the outer braces. If a partial buffer happens to
                // start with "{" and end with "}", it is passed on; any parse failure is logged in
                // ProcessJsonMessage, and the buffer is cleared either way.
                if (message.StartsWith("{") && message.EndsWith("}"))
                {
                    ProcessJsonMessage(message, deviceName);
                    _messageBuffers[deviceId].Clear();
                }
                else if (message.Length > 10000000)
                {
                    // Text that never forms a braced object is dropped once it passes 10,000,000
                    // characters.
                    AddLog("⚠️ Buffer overflow, clearing");
                    _messageBuffers[deviceId].Clear();
                }
            }
        }

        /// <summary>
        /// Loops until exactly count bytes are read. If the stream ends first it returns 0 and
        /// drops any partial count, so callers can treat 0 as closed.
        /// </summary>
        private async Task<int> ReadExact(NetworkStream stream, byte[] buffer, int offset, int count)
        {
            int totalRead = 0;
            while (totalRead < count)
            {
                int read = await stream.ReadAsync(buffer, offset + totalRead, count - totalRead);
                if (read == 0) return 0;
                totalRead += read;
            }
            return totalRead;
        }

        private string GenerateAcceptKey(string secKey)
        {
            // The fixed GUID from the WebSocket handshake standard. The accept value is the base64
            // of SHA-1(key + GUID).
            string guid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
            using (SHA1 sha1 = SHA1.Create())
            {
                var hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(secKey + guid));
                return Convert.ToBase64String(hash);
            }
        }

        /// <summary>
        /// Builds an unmasked server frame. 0x81 marks a final text frame. Lengths under 126 fit in
        /// the second byte; lengths under 65536 use 126 plus 2 big-endian bytes; larger ones use
        /// 127 plus 8. A 300-byte payload therefore starts 0x81, 126, 0x01, 0x2C.
        /// </summary>
        private byte[] EncodeFrame(string message)
        {
            var payload = Encoding.UTF8.GetBytes(message);
            var frame = new List<byte>();
            frame.Add(0x81);
            if (payload.Length < 126) frame.Add((byte)payload.Length);
            else if (payload.Length < 65536) { frame.Add(126); frame.AddRange(BitConverter.GetBytes((ushort)payload.Length).Reverse()); }
            else { frame.Add(127); frame.AddRange(BitConverter.GetBytes((ulong)payload.Length).Reverse()); }
            frame.AddRange(payload);
            return frame.ToArray();
        }

        private void ParseQueryParams(string requestLine, out string id, out string name, out string eventName, out string ip)
        {
            // These defaults stay in place for any parameter that is missing. If parsing throws,
            // values already read are kept and the rest keep their defaults.
            id = Guid.NewGuid().ToString(); name = "Unknown Device"; eventName = "No Event"; ip = "Unknown";
            try
            {
                var parts = requestLine.Split(' ');
                if (parts.Length > 1 && parts[1].Contains("?"))
                {
                    // Takes the text between the first and any second "?".
                    var queryString = parts[1].Split('?')[1];
                    var queryParts = queryString.Split('&');
                    foreach (var part in queryParts)
                    {
                        var kv = part.Split('=');
                        // Pairs without exactly one "=" are skipped. A repeated key keeps its last
                        // value, and values are URL-unescaped.
                        if (kv.Length == 2)
                        {
                            var key = kv[0]; var value = Uri.UnescapeDataString(kv[1]);
                            if (key == "id") id = value; if (key == "name") name = value;
                            if (key == "event") eventName = value; if (key == "ip") ip = value;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Every 5000 ms the timer sends a JSON PING frame. If the socket reports disconnected or
        /// the write throws, the timer stops itself and the device is removed. The timer is stored
        /// so RemoveDevice can stop it.
        /// </summary>
        private void StartPing(TcpClient client, string deviceId, string deviceName)
        {
            var timer = new System.Timers.Timer(5000);
            timer.Elapsed += async (s, e) =>
            {
                try
                {
                    var ping = "{\"ACTION_TYPE\":\"PING\"}";
                    var bytes = EncodeFrame(ping);
                    if (client.Connected) await client.GetStream().WriteAsync(bytes, 0, bytes.Length);
                    else { timer.Stop(); RemoveDevice(deviceId); }
                }
                catch { timer.Stop(); RemoveDevice(deviceId); }
            };
            timer.Start();
            lock (_pingTimers) { _pingTimers[deviceId] = timer; }
        }

        /// <summary>
        /// Places two copies of the image next to each other with no gap. An 800x600 source becomes
        /// 1600x600, with copies at x=0 and x=800.
        /// </summary>
        private byte[] DuplicateImageSideBySide(byte[] sourceBytes)
        {
            using (var ms = new MemoryStream(sourceBytes))
            using (var img = System.Drawing.Image.FromStream(ms))
            {
                int w = img.Width; int h = img.Height; int margin = 0; 
                int newW = (w * 2) + (margin * 2); int newH = h; 
                using (var newImg = new System.Drawing.Bitmap(newW, newH))
                using (var g = System.Drawing.Graphics.FromImage(newImg))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                    g.DrawImage(img, new System.Drawing.Rectangle(0, 0, w, h));
                    g.DrawImage(img, new System.Drawing.Rectangle(w + margin, 0, w, h));
                    // The result is always re-encoded as JPEG, whatever the source format was.
                    using (var outMs = new MemoryStream()) { newImg.Save(outMs, System.Drawing.Imaging.ImageFormat.Jpeg); return outMs.ToArray(); }
                }
            }
        }

        /// <summary>
        /// Only PRINT_FILE is acted on; other actions are just logged. A missing MEDIA_STREAM
        /// throws and is logged here. COPIES defaults to 1, and MEDIA_NAME defaults to a generated
        /// name.
        /// </summary>
        private void ProcessJsonMessage(string json, string deviceName)
        {
            try
            {
                AddLog("📦 Complete JSON received");
                using (JsonDocument doc = JsonDocument.Parse(json))
                {
                    var actionType = doc.RootElement.GetProperty("ACTION_TYPE").GetString();
                    AddLog("🎯 Action: " + actionType);
                    if (actionType == "PRINT_FILE")
                    {
                        var base64Image = doc.RootElement.GetProperty("MEDIA_STREAM").GetString();
                        var copies = doc.RootElement.TryGetProperty("COPIES", out var cp) ? cp.GetInt32() : 1;
                        var mediaName = doc.RootElement.TryGetProperty("MEDIA_NAME", out var mn) ? mn.GetString() : "print-" + Guid.NewGuid().ToString();
                        HandlePrintFile(base64Image, copies, mediaName, deviceName);
                    }
                }
            }
            catch (Exception ex) { AddLog("❌ JSON Parse Error: " + ex.Message); }
        }

        /// <summary>
        /// Decodes the image, duplicates it if the mode is on, builds a frozen bitmap for the UI,
        /// then adds the job and prints it on the UI thread. If duplication fails, the original
        /// bytes are printed.
        /// </summary>
        private void HandlePrintFile(string base64Image, int copies, string mediaName, string deviceName)
        {
            try
            {
                var imageBytes = Convert.FromBase64String(base64Image);
                AddLog($"✅ Image decoded: {imageBytes.Length} bytes");
                if (IsDuplicateModeEnabled)
                {
                    try
                    {
                        imageBytes = DuplicateImageSideBySide(imageBytes);
                        AddLog($"✅ Image duplicated Side-by-Side: {imageBytes.Length} bytes");
                    }
                    catch (Exception ex) { AddLog("⚠️ Duplication failed, printing original. Error: " + ex.Message); }
                }
                var bitmapImage = new BitmapImage();
                using (var stream = new MemoryStream(imageBytes))
                {
                    stream.Position = 0;
                    bitmapImage.BeginInit();
                    bitmapImage.CreateOptions = BitmapCreateOptions.PreservePixelFormat; 
                    // OnLoad decodes every pixel during EndInit, so the stream can be disposed
                    // right after. Freeze lets a bitmap built on a socket thread be used by the UI
                    // thread.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.UriSource = null;
                    bitmapImage.StreamSource = stream;
                    bitmapImage.EndInit();
                    bitmapImage.Freeze();
                }
                // Invoke blocks this socket thread until the job is queued and printing returns,
                // so that device's next frame waits.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var job = new PrintJob { Id = Guid.NewGuid().ToString(), DisplayImage = bitmapImage, RawData = imageBytes, Copies = copies, MediaName = mediaName, DeviceName = deviceName, PrintedAt = DateTime.Now.ToShortTimeString() };
                    PrintJobs.Insert(0, job);
                    // Keeps the 20 newest jobs. New ones go in at index 0, so the oldest is last.
                    if (PrintJobs.Count > 20) PrintJobs.RemoveAt(PrintJobs.Count - 1);
                    OnPropertyChanged("NoJobsVisibility");
                    PrintImage(job);
                });
            }
            catch (Exception ex) { AddLog("❌ Image process error: " + ex.Message); }
        }

        /// <summary>
        /// Creates the document once and attaches the handler once, then calls Print() once per
        /// copy; each call raises PrintPage, which draws _currentJobToPrint. The saved printer name
        /// is read on every call, so a change in Settings applies to the next job. Zero or negative
        /// copies print nothing.
        /// </summary>
        private void PrintImage(PrintJob job)
        {
            _currentJobToPrint = job;
            if (_printDocument == null)
            {
                _printDocument = new PrintDocument();
                _printDocument.PrintPage += PrintDocument_PrintPage;
            }
            var currentPrinter = AppSettings.PrinterName;
            if (!string.IsNullOrEmpty(currentPrinter)) _printDocument.PrinterSettings.PrinterName = currentPrinter;
            for (int i = 0; i < job.Copies; i++) 
            {
                try
                {
                    _printDocument.DocumentName = job.MediaName;
                    _printDocument.Print();
                    AddLog($"✅ Print job {i + 1}/{job.Copies} sent");
                    PrintedFilesCount++;
                }
                catch (Exception ex) { AddLog("❌ Print failed: " + ex.Message); }
            }
        }

        /// <summary>
        /// Scales the image to fit the page bounds while keeping its aspect ratio, anchored at the
        /// top-left corner. For a page of 850x1100 and an image of 1600x600, the ratio is
        /// min(0.531, 1.833) = 0.531, so the drawn size is 850x318.
        /// </summary>
        private void PrintDocument_PrintPage(object sender, PrintPageEventArgs e)
        {
            if (_currentJobToPrint == null) return;
            using (var ms = new MemoryStream(_currentJobToPrint.RawData))
            using (var img = System.Drawing.Image.FromStream(ms))
            {
                var bounds = e.PageBounds;
                AddLog($"Printing args {bounds.Width}, {bounds.Height}, {e.PageBounds.Width}, {e.PageBounds.Height}, {img.Width}, {img.Height}");
                float ratio = Math.Min((float)bounds.Width / img.Width, (float)bounds.Height / img.Height);
                int width = (int)(img.Width * ratio); int height = (int)(img.Height * ratio);
                int x = 0; int y = 0;
                e.Graphics.DrawImage(img, x, y, width, height);
            }
        }

        /// <summary>
        /// Runs on the UI thread because ConnectedDevices is bound. An existing entry with the same
        /// id is replaced, so a reconnecting device appears once.
        /// </summary>
        private void RegisterDevice(string id, string name, string ip, string eventName)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var existing = ConnectedDevices.FirstOrDefault(d => d.Id == id);
                if (existing != null) ConnectedDevices.Remove(existing);
                ConnectedDevices.Add(new ConnectedDevice { Id = id, Name = name, IpAddress = ip, EventName = eventName, ConnectedAt = DateTime.Now.ToShortTimeString() });
                AddLog($"📊 Device added. Total: {ConnectedDevices.Count}");
                OnPropertyChanged("ConnectedDevicesCount");
                OnPropertyChanged("DeviceStatusColor");
                OnPropertyChanged("NoDevicesVisibility");
            });
        }

        /// <summary>
        /// Clears every per-device entry for the id. A second call for the same id finds nothing
        /// and only raises the notifications again.
        /// </summary>
        private void RemoveDevice(string id)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var device = ConnectedDevices.FirstOrDefault(d => d.Id == id);
                if (device != null) { ConnectedDevices.Remove(device); AddLog("👋 Device disconnected: " + device.Name); }
                lock (_pingTimers) { if (_pingTimers.ContainsKey(id)) { _pingTimers[id].Stop(); _pingTimers.Remove(id); } }
                lock (_activeClients) { if (_activeClients.ContainsKey(id)) { _activeClients.Remove(id); } }
                if (_messageBuffers.ContainsKey(id)) _messageBuffers.Remove(id);
                OnPropertyChanged("ConnectedDevicesCount");
                OnPropertyChanged("DeviceStatusColor");
                OnPropertyChanged("NoDevicesVisibility");
            });
        }

        private void Disconnect_Click(object sender, RoutedEventArgs e)
        {
            // The row's button carries its device in CommandParameter.
            if (sender is Button btn && btn.CommandParameter is ConnectedDevice device)
            {
                if (MessageBox.Show($"Are you sure you want to disconnect {device.Name}?", "Disconnect Device", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    DisconnectDevice(device);
                }
            }
        }

        private void Unblock_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.CommandParameter is ConnectedDevice device)
            {
                UnblockDevice(device);
            }
        }

        /// <summary>
        /// The id is blocked first so a reconnect is refused at handshake. Closing the socket ends
        /// the read loop, and the finally block in HandleClientAsync then calls RemoveDevice, which
        /// finds the device already gone.
        /// </summary>
        private void DisconnectDevice(ConnectedDevice device)
        {
            lock (_blockedDeviceIds) { _blockedDeviceIds.Add(device.Id); }
            BlockedDevices.Add(device);
            ConnectedDevices.Remove(device);
            OnPropertyChanged("BlockedDevicesVisibility");
            OnPropertyChanged("NoDevicesVisibility");
            AddLog($"🚫 Blocked device: {device.Name}");
            lock (_activeClients) { if (_activeClients.TryGetValue(device.Id, out var client)) client.Close(); }
        }

        /// <summary>
        /// Only allows future connections. The device reappears in ConnectedDevices once it
        /// reconnects.
        /// </summary>
        private void UnblockDevice(ConnectedDevice device)
        {
            lock (_blockedDeviceIds) { _blockedDeviceIds.Remove(device.Id); }
            BlockedDevices.Remove(device);
            OnPropertyChanged("BlockedDevicesVisibility");
            AddLog($"✅ Unblocked device: {device.Name}");
        }

        /// <summary>
        /// Can be called from any thread, because the UI update goes through Invoke. Trimming keeps
        /// the first 10000 characters, so the oldest lines at the end are dropped, possibly
        /// mid-line.
        /// </summary>
        private void AddLog(string message)
        {
            var time = DateTime.Now.ToString("HH:mm:ss");
            var logLine = $"[{time}] {message}";
            Console.WriteLine(logLine);
            Application.Current.Dispatcher.Invoke(() => {
                LogText = logLine + Environment.NewLine + LogText;
                if (LogText.Length > 10000) LogText = LogText.Substring(0, 10000);
            });
        }

        private void Reprint_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.CommandParameter is PrintJob job)
            {
                AddLog($"🔄 Reprinting: {job.MediaName}");
                // Uses the stored bytes, already duplicated if the mode was on when the job
                // arrived, and the job's copy count.
                PrintImage(job);
            }
        }
        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            PrintDialog d = new PrintDialog();
            // Saves the queue's full name, which PrintImage and TestPrint_Click use as the printer
            // name. Cancelling keeps the old setting.
            if (d.ShowDialog() == true) { AppSettings.PrinterName = d.PrintQueue.FullName; MessageBox.Show("Printer saved: " + d.PrintQueue.FullName, "Settings"); }
        }
        private void TestPrint_Click(object sender, RoutedEventArgs e)
        {
            // Simple test print logic using default printer or saved one
            PrintDocument pd = new PrintDocument();
            // Uses its own PrintDocument, so it leaves _currentJobToPrint alone. Failures go to a
            // message box rather than the log.
            var currentPrinter = AppSettings.PrinterName;
            if (!string.IsNullOrEmpty(currentPrinter)) pd.PrinterSettings.PrinterName = currentPrinter;
            pd.PrintPage += (s, args) => {
                string text = $"Test Print\nDate: {DateTime.Now}\n\nElteno Print Partner Windows";
                args.Graphics.DrawString(text, new System.Drawing.Font("Arial", 16), System.Drawing.Brushes.Black, 100, 100);
            };
            try
            {
                pd.Print();
                AddLog("✅ Test print sent");
            }
            catch(Exception ex) { MessageBox.Show("Print failed: " + ex.Message); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName would fill in the caller's name, but every call here passes the
        /// property name explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null) 
        { 
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); 
        }
    }
}
