/*
 * Gates the main window on a licence check that runs when the window loads and again after a
 * successful registration. With no licence level it shows the reason in the locked panel and
 * disables the tree. Otherwise it subscribes once to the server's gateway and device-status events
 * and starts the server. Those events are marshalled through the dispatcher; there gateways are
 * found or created by MAC and devices by id beneath them. Closing the window stops the server only
 * if it was started.
 */
using CentralController.About;
using CentralController.Models;
using CentralController.Register;
using CentralParse.CustomEventArgs;
using Func;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using TranslateLib;
using static AuthorLib.AuthorHelper;

namespace CentralController
{
    /// <summary>
    /// Checks the licence first. Unregistered, it shows the reason and offers the raw-code and
    /// register windows, and goes no further. Registered, it starts the controller's server side
    /// and shows the gateways and their devices as the parser reports them.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bound as the tree's item source and changed only inside dispatcher callbacks, because a
        /// collection bound to WPF has to change on the UI thread.
        /// </summary>
        private readonly ObservableCollection<INodes> _gateways = new ObservableCollection<INodes>();
        /// <summary>
        /// Prevents a second subscription and start when the licence is checked again, and tells
        /// Closed whether Stop has to be called.
        /// </summary>
        private bool _started;

        public MainWindow()
        {
            InitializeComponent();
            // Texts are looked up by key; a key with no entry is shown as it is.
            Title = LanguageDictionary.Get("软件名称");
            HelpMenu.Header = LanguageDictionary.Get("帮助");
            RegisterMenu.Header = LanguageDictionary.Get("注册");
            AboutMenu.Header = LanguageDictionary.Get("关于");
            RawCodeButton.Content = LanguageDictionary.Get("生成原始码");
            RegisterButton.Content = LanguageDictionary.Get("注册");
            NodesTree.ItemsSource = _gateways;
            Loaded += (s, e) => _checkLicence();
            Closed += (s, e) =>
            {
                if (_started)
                {
                    ServerFunc.GetInstance().Stop();
                }
            };
        }

        private void _checkLicence()
        {
            // Item1 is the level; Item2 is the reason text shown when the window is locked.
            Tuple<EAuthLevel, string> auth = RegisterHelper.GetInstance().GetCurrentAuthLevel();
            if (auth.Item1 == EAuthLevel.Null)
            {
                AuthReasonText.Text = auth.Item2;
                LockedPanel.Visibility = Visibility.Visible;
                NodesTree.IsEnabled = false;
                return;
            }
            LockedPanel.Visibility = Visibility.Collapsed;
            NodesTree.IsEnabled = true;
            if (!_started)
            {
                _started = true;
                ServerFunc.GetInstance().CreateGPRS += ServerFunc_CreateGPRS;
                ServerFunc.GetInstance().DevStatusUpdate += ServerFunc_DevStatusUpdate;
                ServerFunc.GetInstance().Start();
            }
        }

        private INodes _gateway(string imei, string mac)
        {
            // Gateways are matched on IP, which holds the MAC, not on Name. Num is the insertion
            // index, so the third gateway gets 2.
            INodes node = _gateways.FirstOrDefault(x => x.IP == mac);
            if (node == null)
            {
                node = new INodes() { Type = "GPRS", Name = imei, IP = mac, Num = _gateways.Count, List = new ObservableCollection<INodes>() };
                _gateways.Add(node);
            }
            return node;
        }

        private void ServerFunc_CreateGPRS(object sender, CreateGPRSEventArgs e)
        {
            // Only refreshes the gateway's time; if the gateway is new, the lookup creates it
            // first.
            Dispatcher.BeginInvoke(new Action(() => _gateway(e.Imei, e.Mac).UpdateTime = DateTime.Now));
        }

        private void ServerFunc_DevStatusUpdate(object sender, DevStatusUpdateEventArgs e)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The device id's first '-' field is the gateway MAC, so "AABB-1-1-1" gives
                // "AABB". A gateway first seen this way gets its MAC as its name, because no IMEI
                // is known here.
                string mac = e.DevID.Split('-')[0];
                INodes gateway = _gateway(mac, mac);
                INodes device = gateway.List.FirstOrDefault(x => x.Name == e.DevID);
                if (device == null)
                {
                    device = new INodes() { Type = "Device", Name = e.DevID, Num = gateway.List.Count, List = new ObservableCollection<INodes>() };
                    gateway.Add(device);
                }
                device.Status = e.Status;
                device.UpdateTime = DateTime.Now;
                gateway.UpdateTime = DateTime.Now;
            }));
        }

        private void RawCode_Click(object sender, RoutedEventArgs e)
        {
            new RawCodeWindow() { Owner = this }.ShowDialog();
        }

        private void Register_Click(object sender, RoutedEventArgs e)
        {
            // Only a true dialog result rechecks the licence; cancelling leaves the window as it
            // was.
            if (new RegisterWindow() { Owner = this }.ShowDialog() == true)
            {
                _checkLicence();
            }
        }

        private void About_Click(object sender, RoutedEventArgs e)
        {
            new AboutWindow() { Owner = this }.ShowDialog();
        }
    }
}
