/*
 * Joins the controller's back end. Start hooks up the frame parser, the MQTT server's message, API
 * and centralised-activation events, and the cron and schedule singletons, then starts the
 * central, cron and schedule functions. Incoming frames and control requests go into one parser
 * under a shared lock. The parser's output goes out through the MQTT client, or to the database
 * and the window's events. Stop undoes this: it unhooks the handlers, stops the three functions,
 * disconnects the client and the server, and closes the parser.
 */
using Calculation;
using CentralParse.CustomEventArgs;
using CentralParse.Frame;
using CentralParse.Helper;
using CentralParse.Sys;
using LogSaver;
using MQTT;
using MQTT.Model;
using MySql;
using Newtonsoft.Json;
using System;
using System.Linq;

namespace Func
{
    /// <summary>
    /// The central controller's server side, free of UI: Start() creates the broker, the client and
    /// the device parser and joins them to the group, schedule, cron and billing functions.
    /// </summary>
    public class ServerFunc
    {
        #region  单例实现
        private static readonly object _createLockObj = new object();
        private static ServerFunc _instance;
        public static ServerFunc GetInstance()
        {
            // Double-checked locking: the outer check skips the lock once the instance exists, and
            // the inner check stops two first callers from both constructing one.
            if (_instance == null)
                lock (_createLockObj)
                    if (_instance == null)
                        _instance = new ServerFunc();
            return _instance;
        }
        #endregion

        /// <summary>
        /// Both frame parsing and control requests take this lock, so the parser handles one call
        /// at a time.
        /// </summary>
        private readonly object _parseLock = new object();
        private SystemParser _parser;
        private MQTTServer _server;

        /// <summary>
        /// The parser's new gateways and device statuses, for the window's tree.
        /// </summary>
        public event EventHandler<CreateGPRSEventArgs> CreateGPRS;
        public event EventHandler<DevStatusUpdateEventArgs> DevStatusUpdate;

        /// <summary>
        /// Each call makes a new parser and adds every handler again; MainWindow's _started flag
        /// keeps it to one call.
        /// </summary>
        public bool Start()
        {
            _parser = new SystemParser();
            _parser.SystemSc += Parser_SystemSc;
            _parser.DevStatusUpdate += Parser_DevStatusUpdate;
            _parser.CreateGPRS += Parser_CreateGPRS;

            _server = MQTTServer.GetInstance();
            _server.NewMQTTMessage += Server_NewMQTTMessage;
            _server.NewMQTTApi += Server_NewMQTTApi;
            _server.NewCentralizedActive += Server_NewCentralizedActive;
            // The returned client isn't kept; later code reaches it through GetInstance again.
            MQTTClient.GetInstance("");

            CronFunc.GetInstance().ScheduleTimesUp += Cron_ScheduleTimesUp;
            ScheduleFunc.GetInstance().UpdateScheduleTask += Schedule_UpdateScheduleTask;
            ScheduleFunc.GetInstance().CancelScheduleTask += Schedule_CancelScheduleTask;
            // && stops at the first failure, so if the central function fails, cron and schedule
            // are never started and the result is false.
            return CentralFunc.GetInstance().Start() && CronFunc.GetInstance().Start() && ScheduleFunc.GetInstance().Start();
        }

        public bool Stop()
        {
            CronFunc.GetInstance().ScheduleTimesUp -= Cron_ScheduleTimesUp;
            ScheduleFunc.GetInstance().UpdateScheduleTask -= Schedule_UpdateScheduleTask;
            ScheduleFunc.GetInstance().CancelScheduleTask -= Schedule_CancelScheduleTask;
            // The non-short-circuit & stops all three functions even when one reports failure; the
            // result is true only if all of them succeed.
            bool stopped = ScheduleFunc.GetInstance().Stop() & CronFunc.GetInstance().Stop() & CentralFunc.GetInstance().Stop();
            if (MQTTClient.mqttClient != null)
            {
                MQTTClient.GetInstance("").Disconnect();
                // Waits at most 5000 ms for the static client to become null after the disconnect,
                // then goes on either way.
                System.Threading.SpinWait.SpinUntil(() => MQTTClient.mqttClient == null, 5000);
            }
            if (_server != null)
            {
                _server.NewMQTTMessage -= Server_NewMQTTMessage;
                _server.NewMQTTApi -= Server_NewMQTTApi;
                _server.NewCentralizedActive -= Server_NewCentralizedActive;
                _server.Disconnect();
                _server = null;
            }
            // _parser is null if Start never ran; Close receives the stop time.
            _parser?.Close(DateTime.Now);
            return stopped;
        }

        private void Server_NewMQTTMessage(object sender, MQTTMessageModel e)
        {
            // A frame that fails to build or to parse is logged with the sender's IMEI and
            // dropped, so one bad message doesn't escape the handler.
            try
            {
                var frame = new FrameContent(DateTime.Now, e.Payload).ParseFrameToSystemFrame(e.Imei);
                lock (_parseLock)
                {
                    _parser.Parse(frame);
                }
            }
            catch (Exception ex)
            {
                LogTxtSaver.GetInstance().Save("[Frame Dropped] " + e.Imei + " " + ex.Message, DateTime.Now);
            }
        }

        private void Server_NewMQTTApi(object sender, MQTTApiModel e)
        {
            try
            {
                // Any type other than these four is ignored without a log entry.
                switch (e.Type)
                {
                    case "Control":
                    case "Centralized":
                    case "Schedule":
                        // The three control types share one payload shape and reach the parser
                        // under the same lock as frames.
                        SystemControl control = JsonConvert.DeserializeObject<SystemControl>(e.Content);
                        lock (_parseLock)
                        {
                            _parser.Control(control);
                        }
                        break;
                    case "Charge":
                        SystemCharge charge = JsonConvert.DeserializeObject<SystemCharge>(e.Content);
                        // Billing doesn't touch the parser, so it runs without the lock; the
                        // result goes to a reply topic named by the request's token.
                        var result = PowerPricingHelper.计费(charge.St, charge.Et, charge.IduType, charge.Codes.ToList());
                        MQTTClient.GetInstance("").Publish("/Data/Reply/" + charge.Token, JsonConvert.SerializeObject(result));
                        break;
                }
            }
            catch (Exception ex)
            {
                LogTxtSaver.GetInstance().Save("[Api Error] " + e.Type + " " + ex.Message, DateTime.Now);
            }
        }

        private void Server_NewCentralizedActive(object sender, string e)
        {
            CentralFunc.GetInstance().NewCentralizedActive(e);
        }

        private void Parser_SystemSc(object sender, SystemScEventArgs e)
        {
            // The parser's command is turned into a frame, and its bytes are published on a
            // downlink topic that ends in the target IMEI.
            byte[] bytes = e.SystemCmd.To5AFrame().Content.FrameBytes;
            MQTTClient.GetInstance("").Publish("/s2d/01_0012_01/" + e.SystemCmd.Imei, bytes);
        }

        private void Parser_DevStatusUpdate(object sender, DevStatusUpdateEventArgs e)
        {
            // The status is stored before the window's event is raised, so a listener finds it
            // already saved.
            MySqlHelper.UpdateDevStatus(e.DevID, e.Status.ToString());
            DevStatusUpdate?.Invoke(this, e);
        }

        private void Parser_CreateGPRS(object sender, CreateGPRSEventArgs e)
        {
            CreateGPRS?.Invoke(this, e);
        }

        private void Cron_ScheduleTimesUp(object sender, Tuple<string, string> e)
        {
            // Cron and schedule are joined only through these relays: cron's time-up goes to
            // schedule, and schedule's updates and cancels go to cron.
            ScheduleFunc.GetInstance().ScheduleTimesUp(e);
        }

        private void Schedule_UpdateScheduleTask(object sender, Model.ScheduleModel.ScheduleForCronModel e)
        {
            CronFunc.GetInstance().SetScheduleCron(e);
        }

        private void Schedule_CancelScheduleTask(object sender, string e)
        {
            CronFunc.GetInstance().RemoveScheduleCron(e);
        }
    }
}
