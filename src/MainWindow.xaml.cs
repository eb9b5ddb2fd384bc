/*
 * Drives a device configuration window that is its own binding source: it lists local COM ports
 * and the IPv4 addresses of active non-loopback adapters, then lets the user search for devices,
 * write a selected device's settings, send a firmware image and poll its status. Every device
 * operation builds a fresh Comm.IComm from the current SearchType. Serial mode targets a port. IP
 * mode uses UDP bound to any local address. Broadcast mode uses UDP bound to the chosen local
 * address. A successful search can set SelectedDevice, whose SearchActualAddress becomes the
 * target of later operations. The status tab runs a one-second polling loop that ends when another
 * tab is selected.
 */
using MGConfig.Data;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace MGConfig
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName supplies the calling property's name, so each setter below raises the
        /// event for itself without a string literal.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public InterfaceType SearchType
        {
            get { return _SearchType; }
            // Clearing DeviceList here drops devices found over the previous interface type
            // whenever the type changes, including the first assignment in the constructor.
            set { _SearchType = value; OnPropertyChanged(); DeviceList.Clear(); }
        }
        InterfaceType _SearchType;

        public string SelectedSerialPort
        {
            get { return _SelectedSerialPort; }
            set { _SelectedSerialPort = value; OnPropertyChanged(); }
        }
        string _SelectedSerialPort;

        public string SearchIpAddress
        {
            get { return _SearchIpAddress; }
            set { _SearchIpAddress = value; OnPropertyChanged(); }
        }
        string _SearchIpAddress;

        public string SelectedBindingIp
        {
            get { return _SelectedBindingIp; }
            set { _SelectedBindingIp = value; OnPropertyChanged(); }
        }
        string _SelectedBindingIp;

        public DeviceConfig SelectedDevice
        {
            get { return _SelectedDevice; }
            set { _SelectedDevice = value; OnPropertyChanged(); }
        }
        DeviceConfig _SelectedDevice;

        /// <summary>
        /// This code only clears and refills these instances and never reassigns them, so bindings
        /// made to them at startup stay attached.
        /// </summary>
        public ObservableCollection<string> SerialPortList { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<string> BindingIpList { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<DeviceConfig> DeviceList { get; set; } = new ObservableCollection<DeviceConfig>();

        /// <summary>
        /// True for the whole of a configuration download or firmware transfer, and false again
        /// once the exchange ends.
        /// </summary>
        public bool IsDownloading
        {
            get { return _IsDownloading; }
            set { _IsDownloading = value; OnPropertyChanged(); }
        }
        bool _IsDownloading;

        /// <summary>
        /// Always returns true; it has no setter and never raises a change event.
        /// </summary>
        public bool ReadonlyField
        {
            get => true;
        }

        public string StatusText
        {
            get { return _StatusText; }
            set { _StatusText = value; OnPropertyChanged(); }
        }
        string _StatusText;


        /// <summary>
        /// One DeviceInterface is shared by search, download, firmware and status calls, while each
        /// call receives its own newly built comm.
        /// </summary>
        DeviceInterface device_interface;

        public MainWindow()
        {
            InitializeComponent();

            // Makes the XAML bindings resolve against this window's own properties and
            // collections.
            this.DataContext = this;

            device_interface = new DeviceInterface();

            // Both lists are filled before SearchType is set, so the serial port and binding
            // address already have values when the interface is chosen.
            UpdateSerialPortList();
            UpdateNicList();

            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            Title = ("MGConfig - v" + fvi.ProductVersion);

            // Set through the property so the change event fires; broadcast is the starting
            // interface.
            SearchType = InterfaceType.BroadCast;
        }

        void InfoMessage(string msg)
        {
            MessageBox.Show(msg, Title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        void ErrorMessage(string msg)
        {
            MessageBox.Show(msg, Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Keeps only port names containing "COM". If the previous choice is still present it stays
        /// selected, otherwise the first port is chosen. With no ports, the list ends empty and
        /// SelectedSerialPort keeps its old value.
        /// </summary>
        void UpdateSerialPortList()
        {
            // Read before the list is cleared so it can be compared against the rebuilt list.
            var current_value = SelectedSerialPort;

            SerialPortList.Clear();
            foreach (string item in System.IO.Ports.SerialPort.GetPortNames())
            {
                if (item.Contains("COM"))
                {
                    SerialPortList.Add(item);
                }
            }
            if (SerialPortList.Count > 0)
            {
                if (SerialPortList.Contains(current_value))
                {
                    SelectedSerialPort = current_value;
                }
                else
                {
                    SelectedSerialPort = SerialPortList[0];
                }
            }
        }

        /// <summary>
        /// Gathers the IPv4 addresses of adapters that are up and not loopback, as text, for use as
        /// the local binding address in broadcast mode. The selection is kept or replaced the same
        /// way as for serial ports.
        /// </summary>
        void UpdateNicList()
        {
            var current_value = SelectedBindingIp;

            BindingIpList.Clear();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                if ((ni.NetworkInterfaceType != NetworkInterfaceType.Loopback) && (ni.OperationalStatus == OperationalStatus.Up))
                {
                    IPInterfaceProperties ip_props = ni.GetIPProperties();

                    foreach (UnicastIPAddressInformation uni_addr in ip_props.UnicastAddresses)
                    {
                        var ipaddr = uni_addr.Address;
                        var subnet_mask = uni_addr.IPv4Mask;

                        if ((ipaddr.AddressFamily == AddressFamily.InterNetwork) && (ipaddr.GetAddressBytes().Length == subnet_mask.GetAddressBytes().Length))
                        {
                            BindingIpList.Add(string.Format("{0}", ipaddr));
                        }
                    }
                }
            }
            if (BindingIpList.Count > 0)
            {
                if (BindingIpList.Contains(current_value))
                {
                    SelectedBindingIp = current_value;
                }
                else
                {
                    SelectedBindingIp = BindingIpList[0];
                }
            }
        }

        private void SerialPortUpdate_Click(object sender, RoutedEventArgs e)
        {
            UpdateSerialPortList();
        }

        /// <summary>
        /// Clears earlier results, logs the chosen interface and builds a comm for it, then awaits
        /// DeviceInterface.Search. The button that raised the click stays disabled during the
        /// await, so it cannot start a second search on top of the first.
        /// </summary>
        private async void DeviceSearch_Click(object sender, RoutedEventArgs e)
        {
            var btn = (sender as Button);

            Comm.IComm comm = null;
            bool broadcast = false;

            // Moving to the first tab raises TabControl_SelectionChanged when the status tab was
            // open, which stops status polling during the search.
            tab_control.SelectedIndex = 0;

            DeviceList.Clear();

            Console.WriteLine("Search Start");
            Console.WriteLine(string.Format("  - interface : {0}", SearchType));

            if (SearchType == InterfaceType.Serial)
            {
                Console.WriteLine("  - select port : " + SelectedSerialPort);
            }
            else if (SearchType == InterfaceType.IP)
            {
                Console.WriteLine("  - target ip : " + SearchIpAddress);
            }
            else if (SearchType == InterfaceType.BroadCast)
            {
                Console.WriteLine("  - select binding ip : " + SelectedBindingIp);
            }


            if (SearchType == InterfaceType.Serial)
            {
                comm = new Comm.SerialInterface();
                comm.TargetAddress = SelectedSerialPort;
            }
            else if (SearchType == InterfaceType.IP)
            {
                IPAddress ip_addr;
                // An unparsable address ends the search with only a console message; the button
                // has not been disabled yet, so nothing needs restoring.
                if (IPAddress.TryParse(SearchIpAddress, out ip_addr) == false)
                {
                    Console.WriteLine("error : invalid ip address");
                    return;
                }
                comm = new Comm.UdpInterface();
                comm.TargetAddress = SearchIpAddress;
                // IPAddress.Any lets the socket bind on every local interface for a single-target
                // search.
                comm.BindingIpAddress = IPAddress.Any.ToString();
            }
            else if (SearchType == InterfaceType.BroadCast)
            {
                comm = new Comm.UdpInterface();
                comm.TargetAddress = IPAddress.Broadcast.ToString();
                comm.BindingIpAddress = SelectedBindingIp;
                broadcast = true;
            }

            btn.IsEnabled = false;

            // DeviceList is handed to Search and examined only after the await completes.
            var result = await device_interface.Search(comm, DeviceList, broadcast);

            Console.WriteLine(result);

            if (result == CommResult.Success)
            {
                if (DeviceList.Count > 0)
                {
                    // An existing selection is kept; the first device is chosen only when none is
                    // selected.
                    if (SelectedDevice == null)
                    {
                        SelectedDevice = DeviceList[0];
                    }
                }
            }

            btn.IsEnabled = true;
        }

        /// <summary>
        /// Writes SelectedDevice's settings over a comm rebuilt from SearchType, with the device's
        /// SearchActualAddress as the target. On success it awaits DeviceReset on the same comm
        /// before reporting. IsDownloading covers the whole exchange.
        /// </summary>
        private async void Download_Click(object sender, RoutedEventArgs e)
        {
            Comm.IComm comm = null;

            if (SelectedDevice == null)
            {
                Console.WriteLine("not selected device");
                return;
            }

            IsDownloading = true;

            Console.WriteLine("Download Start");
            Console.WriteLine("  - target address : " + SelectedDevice.SearchActualAddress);

            if (SearchType == InterfaceType.Serial)
            {
                comm = new Comm.SerialInterface();
                comm.TargetAddress = SelectedDevice.SearchActualAddress;
            }
            else if (SearchType == InterfaceType.IP)
            {
                comm = new Comm.UdpInterface();
                comm.TargetAddress = SelectedDevice.SearchActualAddress;
                comm.BindingIpAddress = IPAddress.Any.ToString();
            }
            else if (SearchType == InterfaceType.BroadCast)
            {
                comm = new Comm.UdpInterface();
                comm.TargetAddress = SelectedDevice.SearchActualAddress;
                comm.BindingIpAddress = SelectedBindingIp;
            }

            var result = await device_interface.Download(comm, SelectedDevice);
            Console.WriteLine(result);

            if (result == CommResult.Success)
            {
                // The message shown depends only on the download result; the reset's result is not
                // examined.
                await device_interface.DeviceReset(comm);
                InfoMessage("Success save to device configuration");
            }
            else
            {
                ErrorMessage("Failed save to device configuration");
            }

            IsDownloading = false;
        }

        /// <summary>
        /// Reads a user-chosen .bin file and splits it into a 64-byte header and the firmware body.
        /// The header is checked before any device traffic. The body is then sent in two awaited
        /// steps, SendFirmwareData and then FinishFirmwareUpdate. The second step runs only after
        /// the first succeeds, and the update counts as successful only if both do.
        /// </summary>
        private async void FirmwareUpdate_Click(object sender, RoutedEventArgs e)
        {
            var btn = (sender as Button);
            Comm.IComm comm = null;

            if (SelectedDevice == null)
            {
                return;
            }

            byte[] file_data;

            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog()
            {
                DefaultExt = "bin",
                Multiselect = false,
                Filter = "Firmware binary file (*.bin)|*.bin",
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var fs = System.IO.File.Open(dialog.FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                var reader = new System.IO.BinaryReader(fs);

                file_data = reader.ReadBytes((int)fs.Length);

                reader.Close();
                fs.Close();
            }
            catch
            {
                ErrorMessage("Failed load file");
                return;
            }

            // Take and Skip do not throw on short input. A 40-byte file yields a 40-byte header
            // and an empty body, which the length check below rejects.
            byte[] header_bytes = file_data.Take(64).ToArray();
            byte[] fw_data = file_data.Skip(64).ToArray();

            if (header_bytes.Length < 64)
            {
                ErrorMessage("Invalid binary file");
                return;
            }

            // Bytes 0–1 hold a 16-bit marker and bytes 10–11 the CRC16 of the body, read in the
            // machine's byte order. The file is accepted only when the marker matches and the
            // stored CRC equals one computed over the body.
            var magic_number = BitConverter.ToUInt16(header_bytes, 0);
            var crc16 = BitConverter.ToUInt16(header_bytes, 10);
            var calc_crc16 = Util.Functions.CRC16(fw_data);

            if ((magic_number != 0x3754) || (crc16 != calc_crc16))
            {
                ErrorMessage("Invalid binary file");
                return;
            }

            if (SearchType == InterfaceType.Serial)
            {
                comm = new Comm.SerialInterface();
                comm.TargetAddress = SelectedDevice.SearchActualAddress;
            }
            else if (SearchType == InterfaceType.IP)
            {
                comm = new Comm.UdpInterface();
                comm.TargetAddress = SelectedDevice.SearchActualAddress;
                comm.BindingIpAddress = IPAddress.Any.ToString();
            }
            else if (SearchType == InterfaceType.BroadCast)
            {
                comm = new Comm.UdpInterface();
                comm.TargetAddress = SelectedDevice.SearchActualAddress;
                comm.BindingIpAddress = SelectedBindingIp;
            }


            // Set only after validation, so a rejected file leaves the busy flag and the button
            // untouched.
            IsDownloading = true;
            btn.IsEnabled = false;

            var result = false;
            if (await device_interface.SendFirmwareData(comm, fw_data) == CommResult.Success)
            {
                if (await device_interface.FinishFirmwareUpdate(comm, fw_data) == CommResult.Success)
                {
                    result = true;
                }
            }

            IsDownloading = false;
            btn.IsEnabled = true;

            if (result)
            {
                InfoMessage("Success firmware update");
            }
            else
            {
                ErrorMessage("Failed firmware update");
            }
        }

        /// <summary>
        /// StopStatusScan clears start_status_scan to end polling, and status_scan_id identifies
        /// the newest loop. Both are read and written only by the tab handler and the loop.
        /// </summary>
        bool start_status_scan = false;
        int status_scan_id = 0;

        /// <summary>
        /// Index 1 is the status tab: selecting it starts polling, and any other selection stops
        /// it.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if ((sender as TabControl).SelectedIndex == 1)
            {
                Console.WriteLine("status tab activate");
                StartStatusScan();
            }
            else
            {
                Console.WriteLine("status tab deactivate");
                StopStatusScan();
            }
        }

        /// <summary>
        /// Polls the selected device once a second until the flag is cleared or a newer call takes
        /// a new id. Each pass rebuilds the comm from the current SearchType and SelectedDevice, so
        /// changes made while polling apply on the next pass. Each pass writes either a formatted
        /// report or a short notice into StatusText.
        /// </summary>
        async void StartStatusScan()
        {
            Comm.IComm comm = null;
            // Each start takes a new scan id, so a loop still pending when the tab is re-selected
            // ends and only the newest one polls.
            int scan_id = ++status_scan_id;
            start_status_scan = true;

            // A stop is seen only here at the top of the loop, so a pending GetStatus and the
            // one-second wait finish first, and that pass may still update StatusText.
            while (start_status_scan && scan_id == status_scan_id)
            {
                // Without a device the loop keeps running and re-checks after each delay, so a
                // device picked later is polled without restarting.
                if (SelectedDevice == null)
                {
                    StatusText = "- Not device selected -";
                }
                else
                {
                    if (SearchType == InterfaceType.Serial)
                    {
                        comm = new Comm.SerialInterface();
                        comm.TargetAddress = SelectedDevice.SearchActualAddress;
                    }
                    else if (SearchType == InterfaceType.IP)
                    {
                        comm = new Comm.UdpInterface();
                        comm.TargetAddress = SelectedDevice.SearchActualAddress;
                        comm.BindingIpAddress = IPAddress.Any.ToString();
                    }
                    else if (SearchType == InterfaceType.BroadCast)
                    {
                        comm = new Comm.UdpInterface();
                        comm.TargetAddress = SelectedDevice.SearchActualAddress;
                        comm.BindingIpAddress = SelectedBindingIp;
                    }

                    var status = new DeviceStatus();
                    var result = await device_interface.GetStatus(comm, status);

                    if (result == CommResult.Success)
                    {
                        var strbuilder = new System.Text.StringBuilder();
                        strbuilder.AppendLine("life time : " + status.life_time);
                        strbuilder.AppendLine(string.Format("model : {0} port", status.gate_number));
                        strbuilder.AppendLine();
                        strbuilder.AppendLine("mac address : " + status.mac_address);
                        strbuilder.AppendLine(string.Format("dhcp enable : {0}", status.dhcp_enable));
                        strbuilder.AppendLine("ip address : " + status.ip_address);
                        strbuilder.AppendLine("subnet mask : " + status.subnet_mask);
                        strbuilder.AppendLine("gateway address : " + status.gateway_address);
                        strbuilder.AppendLine();
                        // The counts are fixed: two serial entries and sixteen TCP socket entries
                        // are read, so the status arrays must hold at least that many items.
                        for (int i=0; i<2; i++)
                        {
                            var serial = status.serial_status[i];
                            strbuilder.AppendLine(string.Format("serial {0}", i));
                            strbuilder.AppendLine(string.Format("  - bytes : (tx:{0} / rx:{1})", serial.tx_bytes, serial.rx_bytes));
                            strbuilder.AppendLine(string.Format("  - frames : (tx:{0} / rx:{1})", serial.tx_frames, serial.rx_frames));
                            strbuilder.AppendLine();
                        }
                        for (int i=0; i<16; i++)
                        {
                            var tcp = status.tcp_status[i];
                            strbuilder.AppendLine(string.Format("tcp socket {0}", i));
                            strbuilder.AppendLine(string.Format("  - connected : {0}", tcp.connected));
                            strbuilder.AppendLine(string.Format("  - peer info : {0}:{1}", tcp.peer_ip_address, tcp.peer_port));
                            strbuilder.AppendLine(string.Format("  - bytes : (tx:{0} / rx:{1})", tcp.tx_bytes, tcp.rx_bytes));
                            strbuilder.AppendLine(string.Format("  - frames : (tx:{0} / rx:{1})", tcp.tx_frames, tcp.rx_frames));
                            strbuilder.AppendLine();
                        }

                        StatusText = strbuilder.ToString();
                    }
                    else
                    {
                        StatusText = "- failed get status -";
                    }
                }

                // The awaited delay resumes on the window's dispatcher, so the next pass and its
                // StatusText update run there as well.
                await System.Threading.Tasks.Task.Delay(1000);
            }
        }

        /// <summary>
        /// Only clears the flag; a running loop notices it at its next check.
        /// </summary>
        void StopStatusScan()
        {
            start_status_scan = false;
        }
    }
}
