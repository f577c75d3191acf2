/*
 * Hosts an MQTT broker on port 1884. It accepts only clients whose user name and password are both
 * non-empty and pass MySqlHelper.LoginCheck, and it turns published messages into events by topic.
 * GetInstance builds the single MQTTServer, whose constructor stores the broker in the static
 * mqttServer field and starts it. Each publish is tested against a fixed list of topic filters in
 * order, and the first match decides whether NewMQTTMessage, NewMQTTApi, NewCentralizedActive or
 * nothing is raised. The code only observes messages and never changes the publish. Disconnect
 * stops the broker and clears both statics so that a later GetInstance starts a new one.
 */
using System;
using MQTT.Model;
using MQTTnet;
using MQTTnet.Server;

using System.Net;
using MySql;
using LogSaver;
using System.Net.Sockets;
using MQTTnet.Protocol;
using System.Text;
using System.Buffers;
using System.Threading.Tasks;

namespace MQTT
{
    public class MQTTServer
    {
        private static readonly object _createLockObj = new object();
        private static MQTTServer _instance;
        public static MqttServer mqttServer;

        /// <summary>
        /// Handlers are invoked directly from the broker's message handler, so they run on its
        /// thread; a matching message that arrives before a handler is attached is dropped.
        /// </summary>
        public event EventHandler<MQTTMessageModel> NewMQTTMessage;
        /// <summary>
        /// Type names the matched filter, for example Control or Meter, and Content holds the
        /// payload decoded as UTF-8.
        /// </summary>
        public event EventHandler<MQTTApiModel> NewMQTTApi;
        /// <summary>
        /// The handler receives only the UTF-8 payload of a /Centralized/Active message, without
        /// its topic.
        /// </summary>
        public event EventHandler<string> NewCentralizedActive;

        /// <summary>
        /// Only the first caller, at start-up or after Disconnect, creates a broker. The inner
        /// check keeps racing callers from creating two.
        /// </summary>
        public static MQTTServer GetInstance()
        {
            if (_instance == null)
            {
                lock (_createLockObj)
                {
                    if (_instance == null)
                    {
                        _instance = new MQTTServer();
                    }
                }
            }
            return _instance;
        }

        /// <summary>
        /// InitMqttServerAsync is async void, so start-up errors are caught and logged inside it
        /// and never reach this catch; the return value is always true.
        /// </summary>
        private bool initConnect()
        {
            try
            {
                InitMqttServerAsync();
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        public MQTTServer()
        {
            initConnect();
        }

        private async void InitMqttServerAsync()
        {
            try
            {
                // IPAddress.Any makes the default endpoint listen on every IPv4 interface, so
                // clients on other machines can also reach port 1884.
                var options = new MqttServerOptionsBuilder()
                    .WithDefaultEndpoint()
                    .WithDefaultEndpointBoundIPAddress(IPAddress.Any)
                    .WithDefaultEndpointPort(1884);

                mqttServer = new MqttServerFactory().CreateMqttServer(options.Build());
                // The connection is accepted when ReasonCode is left unchanged. If either
                // credential is empty, the && chain stops before LoginCheck runs, and every
                // rejection sets BadUserNameOrPassword.
                mqttServer.ValidatingConnectionAsync += async p =>
                    {
                        if (!string.IsNullOrEmpty(p.UserName) && !string.IsNullOrEmpty(p.Password) && MySqlHelper.LoginCheck(p.UserName, p.Password))
                        {
                            return;
                        }
                        p.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;

                    };
                // The branches are tried from top to bottom and the first matching filter wins, so
                // the order matters if filters overlap. Nothing here sets the publish to be
                // dropped, so ignored topics still reach subscribers just like routed ones.
                mqttServer.InterceptingPublishAsync += async (e) =>
                {
                    if (IsMatch(e.ApplicationMessage.Topic, "/d2s/01_0012_01/#"))
                    {
                        // The device id is whatever follows the prefix, with every slash removed.
                        // For example, /d2s/01_0012_01/8612/ gives 8612, and /d2s/01_0012_01/86/12
                        // also gives 8612.
                        var imei = e.ApplicationMessage.Topic.Replace("/d2s/01_0012_01/", "").Replace("/", "");
                        // The payload stays binary and is turned into a byte array, so handlers
                        // can keep it after this callback returns. Handlers run inside this
                        // callback, so a slow handler delays it.
                        NewMQTTMessage?.Invoke(this, new MQTTMessageModel
                        {
                            Imei = imei,
                            Topic = e.ApplicationMessage.Topic,
                            Payload = e.ApplicationMessage.Payload.ToArray()
                        });
                    }
                    else if (IsMatch(e.ApplicationMessage.Topic, "/Data/HeartBeat/#") ||
                        IsMatch(e.ApplicationMessage.Topic, "/Data/Reply/#") ||
                        IsMatch(e.ApplicationMessage.Topic, "/s2d/01_0012_01/#"))
                    {
                        //DO NOTHING
                    }
                    else if (IsMatch(e.ApplicationMessage.Topic, "/Client/Subscribe/#"))
                    {
                        // The client API payloads are decoded as UTF-8 text. The Type tag lets one
                        // NewMQTTApi handler tell apart the filter families that share this event.
                        NewMQTTApi?.Invoke(this, new MQTTApiModel
                        {
                            Type = "Subscribe",
                            Topic = e.ApplicationMessage.Topic,
                            Content = Encoding.UTF8.GetString(e.ApplicationMessage.Payload)
                        });
                    }
                    else if (IsMatch(e.ApplicationMessage.Topic, "/Schedule/Control/#"))
                    {
                        NewMQTTApi?.Invoke(this, new MQTTApiModel
                        {
                            Type = "Schedule",
                            Topic = e.ApplicationMessage.Topic,
                            Content = Encoding.UTF8.GetString(e.ApplicationMessage.Payload)
                        });
                    }
                    else if (IsMatch(e.ApplicationMessage.Topic, "/Centralized/Control/#"))
                    {
                        NewMQTTApi?.Invoke(this, new MQTTApiModel
                        {
                            Type = "Centralized",
                            Topic = e.ApplicationMessage.Topic,
                            Content = Encoding.UTF8.GetString(e.ApplicationMessage.Payload)
                        });
                    }
                    else if (IsMatch(e.ApplicationMessage.Topic, "/Centralized/Active/#"))
                    {
                        // This topic uses its own event and passes the decoded text alone.
                        NewCentralizedActive?.Invoke(this, Encoding.UTF8.GetString(e.ApplicationMessage.Payload));
                    }
                    else if (IsMatch(e.ApplicationMessage.Topic, "/Client/Control/#"))
                    {
                        NewMQTTApi?.Invoke(this, new MQTTApiModel
                        {
                            Type = "Control",
                            Topic = e.ApplicationMessage.Topic,
                            Content = Encoding.UTF8.GetString(e.ApplicationMessage.Payload)
                        });
                    }
                    else if (IsMatch(e.ApplicationMessage.Topic, "/Server/Updated/#"))
                    {
                        //DO NOTHING
                    }
                    else if (IsMatch(e.ApplicationMessage.Topic, "/Client/Charge/#"))
                    {
                        NewMQTTApi?.Invoke(this, new MQTTApiModel
                        {
                            Type = "Charge",
                            Topic = e.ApplicationMessage.Topic,
                            Content = Encoding.UTF8.GetString(e.ApplicationMessage.Payload)
                        });
                    }
                    else if (IsMatch(e.ApplicationMessage.Topic, "/Client/Unallocated/#"))
                    {
                        NewMQTTApi?.Invoke(this, new MQTTApiModel
                        {
                            Type = "Unallocated",
                            Topic = e.ApplicationMessage.Topic,
                            Content = Encoding.UTF8.GetString(e.ApplicationMessage.Payload)
                        });
                    }
                    else if (IsMatch(e.ApplicationMessage.Topic, "/Client/DevStatus/#"))
                    {
                        NewMQTTApi?.Invoke(this, new MQTTApiModel
                        {
                            Type = "DevStatus",
                            Topic = e.ApplicationMessage.Topic,
                            Content = Encoding.UTF8.GetString(e.ApplicationMessage.Payload)
                        });
                    }
                    else if (IsMatch(e.ApplicationMessage.Topic, "/Client/ConnType/#"))
                    {
                        NewMQTTApi?.Invoke(this, new MQTTApiModel
                        {
                            Type = "ConnType",
                            Topic = e.ApplicationMessage.Topic,
                            Content = Encoding.UTF8.GetString(e.ApplicationMessage.Payload)
                        });
                    }
                    else if (IsMatch(e.ApplicationMessage.Topic, "/Client/PowerConfig/#"))
                    {
                        NewMQTTApi?.Invoke(this, new MQTTApiModel
                        {
                            Type = "PowerConfig",
                            Topic = e.ApplicationMessage.Topic,
                            Content = Encoding.UTF8.GetString(e.ApplicationMessage.Payload)
                        });
                    }
                    else if (IsMatch(e.ApplicationMessage.Topic, "/Client/Meter/#"))
                    {
                        NewMQTTApi?.Invoke(this, new MQTTApiModel
                        {
                            Type = "Meter",
                            Topic = e.ApplicationMessage.Topic,
                            Content = Encoding.UTF8.GetString(e.ApplicationMessage.Payload)
                        });
                    }
                    else if (IsMatch(e.ApplicationMessage.Topic, "/Client/DevData/#"))
                    {
                        NewMQTTApi?.Invoke(this, new MQTTApiModel
                        {
                            Type = "DevData",
                            Topic = e.ApplicationMessage.Topic,
                            Content = Encoding.UTF8.GetString(e.ApplicationMessage.Payload)
                        });
                    }
                    else if (IsMatch(e.ApplicationMessage.Topic, "/Client/RefreshDB/#"))
                    {
                        NewMQTTApi?.Invoke(this, new MQTTApiModel
                        {
                            Type = "RefreshDB",
                            Topic = e.ApplicationMessage.Topic,
                            Content = Encoding.UTF8.GetString(e.ApplicationMessage.Payload)
                        });
                    }
                    else if (IsMatch(e.ApplicationMessage.Topic, "/Client/RemoveGPRS/#"))
                    {
                        NewMQTTApi?.Invoke(this, new MQTTApiModel
                        {
                            Type = "RemoveGPRS",
                            Topic = e.ApplicationMessage.Topic,
                            Content = Encoding.UTF8.GetString(e.ApplicationMessage.Payload)
                        });
                    }
                };
                // These handlers are attached before StartAsync, so they are in place before the
                // first client can connect.
                mqttServer.ClientSubscribedTopicAsync += MqttServer_SubscribedTopic;
                mqttServer.ClientUnsubscribedTopicAsync += MqttServer_UnsubscribedTopic;

                mqttServer.ClientConnectedAsync += MqttServer_ClientConnected;
                mqttServer.ClientDisconnectedAsync += MqttServer_ClientDisconnected;
                // A start-up failure, such as the port already being in use, is caught and logged.
                // In that case mqttServer still holds the broker that never started.
                await mqttServer.StartAsync();
            }
            catch (Exception e)
            {
                LogTxtSaver.GetInstance().Save("MQTT Server Start Failed: " + e.Message, DateTime.Now);
            }
        }

        /// <summary>
        /// This uses MQTTnet's MQTT wildcard matching, in which '#' covers any number of deeper
        /// levels. For example, /Client/Meter/7/a matches /Client/Meter/#, but /Client/Meters/7
        /// does not.
        /// </summary>
        private static bool IsMatch(string topic, string filter)
        {
            return MqttTopicFilterComparer.Compare(topic, filter) == MqttTopicFilterCompareResult.IsMatch;
        }

        private static async Task MqttServer_SubscribedTopic(ClientSubscribedTopicEventArgs e)
        {
        }

        private static async Task MqttServer_UnsubscribedTopic(ClientUnsubscribedTopicEventArgs e)
        {
        }

        private static async Task MqttServer_ClientConnected(ClientConnectedEventArgs e)
        {
        }

        private static async Task MqttServer_ClientDisconnected(ClientDisconnectedEventArgs e)
        {
        }

        /// <summary>
        /// It stops, disposes and clears the broker. It then clears _instance under the same lock
        /// that GetInstance uses, so the next GetInstance call builds and starts a new broker on
        /// port 1884.
        /// </summary>
        public async void Disconnect()
        {
            await mqttServer.StopAsync(new MqttServerStopOptions());
            mqttServer.Dispose();
            mqttServer = null;
            lock (_createLockObj)
            {
                _instance = null;
            }
        }

        /// <summary>
        /// It walks the host's DNS addresses and keeps the last IPv4 address it finds, skipping
        /// IPv6. It returns an empty string when there is no IPv4 address.
        /// </summary>
        private string GetAddressIP()
        {
            string addressIP = string.Empty;
            foreach (IPAddress ipAddress in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ipAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    addressIP = ipAddress.ToString();
                }
            }
            return addressIP;
        }
    }
}
